using System.Linq;
using CommandLine;
using Stratus.OsxClient.Application;
using Stratus.OsxClient.CommandLine;

namespace Stratus.OsxClient
{
    public static class Program
    {
        /// <summary>
        /// No verb runs the client with its default options. Help and version exit 0, other
        /// parsing errors 1.
        /// </summary>
        public static int Main(string[] args)
        {
            var parser = new MacOSParser<object>(args, typeof(ClientOptions), typeof(ProxyOptions));
            return parser.MapResultWithFirstIfNoVerb(
                (ClientOptions options) => Run(new ClientApplication(options)),
                (ProxyOptions options) => Run(new ProxyApplication(options)),
                _ => parser.InnerParsed is NotParsed<object> notParsed && notParsed.Errors.All(e => e.StopsProcessing) ? 0 : 1);
        }

        private static int Run(MacOSApplication application)
        {
            application.SetupLog();
            return application.Run();
        }
    }
}
