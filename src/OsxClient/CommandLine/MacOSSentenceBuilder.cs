using System;
using System.Collections.Generic;
using System.Reflection;
using CommandLine;
using CommandLine.Text;

namespace Stratus.OsxClient.CommandLine
{
    /// <summary>
    /// Changes three headings and the required marker, and passes the other texts through to the
    /// library's default builder.
    /// </summary>
    public class MacOSSentenceBuilder : SentenceBuilder
    {
        private readonly SentenceBuilder _defaultBuilder;
        
        public MacOSSentenceBuilder()
        {
            // The default builder is kept so the overrides below can delegate to the stock
            // wording. It is made directly: Create() calls the factory, which may build this class.
            _defaultBuilder = (SentenceBuilder) Activator.CreateInstance(
                typeof(SentenceBuilder).GetNestedType("DefaultSentenceBuilder", BindingFlags.NonPublic), true);
        }
        public override Func<string> RequiredWord => () => "Required.";
        public override Func<string> OptionGroupWord => _defaultBuilder.OptionGroupWord;
        public override Func<string> ErrorsHeadingText => () => "ERRORS(S):";
        public override Func<string> UsageHeadingText => () => "EXAMPLES:";
        public override Func<bool, string> HelpCommandText => _defaultBuilder.HelpCommandText;
        public override Func<bool, string> VersionCommandText => _defaultBuilder.VersionCommandText;
        public override Func<Error, string> FormatError => _defaultBuilder.FormatError;
        public override Func<IEnumerable<MutuallyExclusiveSetError>, string> FormatMutuallyExclusiveSetErrors => _defaultBuilder.FormatMutuallyExclusiveSetErrors;
    }
}
