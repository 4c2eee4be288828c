/*
 * Lists the possible outcomes of parsing the macOS client's command line.
 */
namespace Stratus.OsxClient.CommandLine
{
    public enum MacOSParsedResult
    {
        Success,
        NoVerb,
        VersionRequested,
        Error
    }
}
