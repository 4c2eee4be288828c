using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface ISystemInformationProvider
    {
        Os OsInformation { get; }

        DeviceInfo DeviceInfo { get; }

        bool IsAdmin();

        string GetClientVersion();

        string GetLocale();

        bool IsFirewallEnabled();

        /// <summary>
        /// Seconds since the last user input.
        /// </summary>
        int SystemIdleTime { get; }

        ComparableList MacAddresses { get; }

        ComparableDictionary GetCustomSystemInformation();
    }

    public class DeviceInfo
    {
        public string DeviceId { get; set; }
        public string MachineName { get; set; }
        public string Platform { get; set; }
    }

    public class Os
    {
        public Os(string name, string family, string version, string type, string architecture, string hostname, string idLike)
        {
            Name = name;
            Family = family;
            Version = version;
            Type = type;
            Architecture = architecture;
            Hostname = hostname;
            IdLike = idLike;
        }

        public string Name { get; }
        public string Family { get; }
        public string Version { get; }
        public string Type { get; }
        public string Architecture { get; }
        public string Hostname { get; }
        public string IdLike { get; }
    }
}
