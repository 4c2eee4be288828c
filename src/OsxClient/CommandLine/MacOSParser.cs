using System;
using System.IO;
using System.Linq;
using CommandLine;
using CommandLine.Text;

namespace Stratus.OsxClient.CommandLine
{
    /// <summary>
    /// Parses the verbs with CommandLineParser without letting it print; HelpText holds the help,
    /// version or error text, worded by MacOSSentenceBuilder, for the caller to write to Output.
    /// </summary>
    public class MacOSParser<T>
    {
        public MacOSParser(string[] args, params Type[] verbs) : this(args, Console.Out, verbs)
        {
        }

        public MacOSParser(string[] args, TextWriter output, params Type[] verbs)
        {
            Output = output;
            var sentenceBuilder = new MacOSSentenceBuilder();
            SentenceBuilder.Factory = () => sentenceBuilder;
            using (var parser = new Parser(settings => settings.HelpWriter = null))
            {
                InnerParsed = (ParserResult<T>) (object) parser.ParseArguments(args, verbs);
            }

            var errors = (InnerParsed as NotParsed<T>)?.Errors.ToList();
            Result = errors == null ? MacOSParsedResult.Success
                : errors.Any(e => e.Tag == ErrorType.NoVerbSelectedError) ? MacOSParsedResult.NoVerb
                : errors.Any(e => e.Tag == ErrorType.VersionRequestedError) ? MacOSParsedResult.VersionRequested
                : MacOSParsedResult.Error;
            HelpText = errors == null ? string.Empty : global::CommandLine.Text.HelpText.AutoBuild(InnerParsed).ToString();
        }

        public MacOSParsedResult Result { get; }

        public TextWriter Output { get; }

        public string HelpText { get; }

        public ParserResult<T> InnerParsed { get; }
    }
}
