// Stand-in for the kernel tunnel device that the driver daemon programs: it records the routes it
// is given and prints them.
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Interfaces;

namespace Tunnel
{
    public class TunnelDevice : IVpnDevice
    {
        public IList<string> Routes { get; private set; } = new List<string>();

        public IList<string> SetRoutes(IList<string> routes)
        {
            Routes = routes.ToList();
            Console.WriteLine($"tunnel routes: [{string.Join(", ", Routes)}]");
            return Routes;
        }
    }
}
