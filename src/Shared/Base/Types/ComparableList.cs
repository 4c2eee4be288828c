using System.Collections.Generic;
using System.Linq;

namespace Shared.Base.Types
{
    /// <summary>
    /// A string list that equals another with the same items in the same order.
    /// </summary>
    public class ComparableList : List<string>
    {
        public ComparableList()
        {
        }

        public ComparableList(IEnumerable<string> items) : base(items)
        {
        }

        public override bool Equals(object obj)
        {
            return obj is ComparableList other && this.SequenceEqual(other);
        }

        public override int GetHashCode()
        {
            return this.Aggregate(17, (hash, item) => hash * 31 + (item?.GetHashCode() ?? 0));
        }
    }

    /// <summary>
    /// A dictionary that equals another with the same keys and equal values, so nested
    /// ComparableList and ComparableDictionary values compare by content too.
    /// </summary>
    public class ComparableDictionary : Dictionary<string, object>
    {
        public ComparableDictionary()
        {
        }

        public ComparableDictionary(IDictionary<string, object> dictionary) : base(dictionary)
        {
        }

        public override bool Equals(object obj)
        {
            return obj is ComparableDictionary other && Count == other.Count &&
                   this.All(pair => other.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
        }

        public override int GetHashCode()
        {
            return this.Aggregate(Count, (hash, pair) => hash ^ (pair.Key.GetHashCode() * 31 + (pair.Value?.GetHashCode() ?? 0)));
        }
    }
}
