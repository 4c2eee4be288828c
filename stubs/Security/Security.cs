// Stand-in for the parts of Apple's Security framework that the macOS client calls. The keychain
// is a JSON file, $HOME/Library/Keychains/login.keychain.json. A query matches an item of its kind
// whose service, account, label, comment and accessibility equal those the query sets
// (MatchCaseInsensitive ignores case); description and value are data, not search keys. Trust is
// evaluated by X509Chain against the system's roots.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Foundation;
using Newtonsoft.Json;

namespace Security
{
    public enum SecKind
    {
        InternetPassword,
        GenericPassword
    }

    public enum SecStatusCode
    {
        Success = 0,
        DuplicateItem = -25299,
        ItemNotFound = -25300
    }

    public enum SecAccessible
    {
        Invalid,
        WhenUnlocked
    }

    public enum SecTrustResult
    {
        Proceed = 1,
        Unspecified = 4,
        RecoverableTrustFailure = 5
    }

    public class SecRecord
    {
        public SecRecord(SecKind kind)
        {
            Kind = kind;
        }

        public SecKind Kind { get; set; }
        public string Service { get; set; }
        public string Account { get; set; }
        public string Label { get; set; }
        public string Comment { get; set; }
        public string Description { get; set; }
        public bool MatchCaseInsensitive { get; set; }
        public SecAccessible Accessible { get; set; }

        [JsonIgnore]
        public NSData ValueData { get; set; }

        [JsonProperty]
        private byte[] Value
        {
            get => ValueData?.Bytes;
            set => ValueData = value == null ? null : NSData.FromArray(value);
        }

        internal bool Matches(SecRecord item)
        {
            var comparison = MatchCaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            bool Same(string wanted, string value) => wanted == null || string.Equals(wanted, value, comparison);
            return Kind == item.Kind && Same(Service, item.Service) && Same(Account, item.Account) && Same(Label, item.Label) &&
                   Same(Comment, item.Comment) && (Accessible == SecAccessible.Invalid || Accessible == item.Accessible);
        }

        internal SecRecord Copy() => (SecRecord) MemberwiseClone();
    }

    public static class SecKeyChain
    {
        private static readonly object Lock = new object();

        private static string KeychainPath =>
            Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/", "Library", "Keychains", "login.keychain.json");

        private static List<SecRecord> Load() => File.Exists(KeychainPath)
            ? JsonConvert.DeserializeObject<List<SecRecord>>(File.ReadAllText(KeychainPath))
            : new List<SecRecord>();

        private static void Save(List<SecRecord> items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeychainPath));
            File.WriteAllText(KeychainPath, JsonConvert.SerializeObject(items, Formatting.Indented));
        }

        public static SecRecord QueryAsRecord(SecRecord query, out SecStatusCode result)
        {
            var found = QueryAsRecord(query, 1, out result);
            return found?[0];
        }

        public static SecRecord[] QueryAsRecord(SecRecord query, int max, out SecStatusCode result)
        {
            lock (Lock)
            {
                var found = Load().Where(query.Matches).Take(max).ToArray();
                result = found.Length > 0 ? SecStatusCode.Success : SecStatusCode.ItemNotFound;
                return found.Length > 0 ? found : null;
            }
        }

        public static SecStatusCode Add(SecRecord record)
        {
            lock (Lock)
            {
                var items = Load();
                if (items.Any(record.Matches))
                {
                    return SecStatusCode.DuplicateItem;
                }
                var item = record.Copy();
                item.MatchCaseInsensitive = false;
                item.Accessible = item.Accessible == SecAccessible.Invalid ? SecAccessible.WhenUnlocked : item.Accessible;
                items.Add(item);
                Save(items);
                return SecStatusCode.Success;
            }
        }

        public static SecStatusCode Update(SecRecord query, SecRecord attributes)
        {
            lock (Lock)
            {
                var items = Load();
                var found = items.Where(query.Matches).ToList();
                foreach (var item in found)
                {
                    item.Service = attributes.Service ?? item.Service;
                    item.Account = attributes.Account ?? item.Account;
                    item.Label = attributes.Label ?? item.Label;
                    item.Comment = attributes.Comment ?? item.Comment;
                    item.Description = attributes.Description ?? item.Description;
                    item.ValueData = attributes.ValueData ?? item.ValueData;
                }
                Save(items);
                return found.Count > 0 ? SecStatusCode.Success : SecStatusCode.ItemNotFound;
            }
        }

        public static SecStatusCode Remove(SecRecord query)
        {
            lock (Lock)
            {
                var items = Load();
                var removed = items.RemoveAll(query.Matches);
                Save(items);
                return removed > 0 ? SecStatusCode.Success : SecStatusCode.ItemNotFound;
            }
        }
    }

    public class SecCertificate
    {
        public SecCertificate(byte[] data)
        {
            Certificate = X509CertificateLoader.LoadCertificate(data);
        }

        internal X509Certificate2 Certificate { get; }
    }

    public class SecPolicy
    {
        public static SecPolicy CreateBasicX509Policy() => new SecPolicy();
    }

    public class SecTrust
    {
        private readonly SecCertificate _certificate;

        /// <summary>
        /// The policy is ignored: Evaluate builds the chain with X509Chain's defaults and
        /// revocation unchecked, whereas Security evaluates trust under the policy it is given.
        /// </summary>
        public SecTrust(SecCertificate certificate, SecPolicy policy)
        {
            _certificate = certificate;
        }

        public SecTrustResult Evaluate()
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(_certificate.Certificate) ? SecTrustResult.Unspecified : SecTrustResult.RecoverableTrustFailure;
            }
        }
    }
}
