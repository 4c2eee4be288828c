using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.App.Configuration;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Gathers the claims the controller decides access on.
    /// </summary>
    public class DeviceClaimCollector
    {
        private readonly AppConfiguration _configuration;
        private readonly ClientType _clientType;

        public DeviceClaimCollector(AppConfiguration configuration, ClientType clientType)
        {
            _configuration = configuration;
            _clientType = clientType;
        }

        public ComparableDictionary Collect(IDictionary<string, string> scriptResults)
        {
            var system = _configuration.SystemInformationProvider;
            var os = system.OsInformation;
            var device = system.DeviceInfo;
            return new ComparableDictionary
            {
                ["os"] = new ComparableDictionary
                {
                    ["name"] = os.Name, ["family"] = os.Family, ["version"] = os.Version, ["type"] = os.Type,
                    ["architecture"] = os.Architecture, ["hostname"] = os.Hostname, ["idLike"] = os.IdLike
                },
                ["device"] = new ComparableDictionary
                {
                    ["deviceId"] = device.DeviceId, ["machineName"] = device.MachineName, ["platform"] = device.Platform
                },
                ["clientVersion"] = system.GetClientVersion(),
                ["locale"] = system.GetLocale(),
                ["admin"] = system.IsAdmin(),
                ["firewall"] = system.IsFirewallEnabled(),
                ["macAddresses"] = system.MacAddresses,
                ["idleTime"] = system.SystemIdleTime,
                ["custom"] = system.GetCustomSystemInformation(),
                ["processes"] = _configuration.DemandClaimProvider?.ProcessList() ?? new ComparableList(),
                ["scripts"] = new ComparableDictionary(scriptResults.ToDictionary(pair => pair.Key, pair => (object) pair.Value)),
                ["clientType"] = _clientType.ToString()
            };
        }

        /// <summary>
        /// MAC addresses (lower-case hex, colon separated) of the interfaces that are up, loopback
        /// left out.
        /// </summary>
        public static ComparableList GetMacAddresses()
        {
            return new ComparableList(NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(i => string.Join(":", i.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2"))))
                .Where(mac => mac.Length > 0));
        }
    }
}
