using System.Collections.Generic;

namespace Shared.Client.Logic.Interfaces
{
    /// <summary>
    /// What the client logic hands its routes to. Gives the routes applied.
    /// </summary>
    public interface IVpnDriver
    {
        IList<string> SetRoutes(IList<string> routes);
    }

    /// <summary>
    /// What a driver programs: the tunnel or the proxy. Gives the routes applied.
    /// </summary>
    public interface IVpnDevice
    {
        IList<string> SetRoutes(IList<string> routes);
    }
}
