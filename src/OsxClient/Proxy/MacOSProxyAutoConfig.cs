using System.Collections.Generic;
using System.Linq;
using Shared.Proxy;
using Shared.Utility;

namespace Stratus.OsxClient.Proxy
{
    /// <summary>
    /// Sets the auto-proxy URL of every network service through networksetup.
    /// </summary>
    public class MacOSProxyAutoConfig : IProxyAutoConfig
    {
        public void Enable(string pacUrl)
        {
            foreach (var service in NetworkServices())
            {
                ConsoleExecutor.Execute("networksetup", $"-setautoproxyurl \"{service}\" \"{pacUrl}\"");
                ConsoleExecutor.Execute("networksetup", $"-setautoproxystate \"{service}\" on");
            }
        }

        public void Disable()
        {
            foreach (var service in NetworkServices())
            {
                ConsoleExecutor.Execute("networksetup", $"-setautoproxystate \"{service}\" off");
            }
        }

        /// <summary>
        /// The listing's first line is a note; a leading '*' marks a disabled service.
        /// </summary>
        private static IEnumerable<string> NetworkServices()
        {
            return ConsoleExecutor.Execute("networksetup", "-listallnetworkservices").Split('\n').Skip(1)
                .Select(line => line.TrimStart('*').Trim()).Where(service => service.Length > 0);
        }
    }
}
