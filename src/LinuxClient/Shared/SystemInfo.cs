/*
 * Reports OS, device and environment facts for device claims on Linux. OS name, family and version
 * are parsed from /etc/os-release on each read, and the device ID is taken from settings,
 * /etc/machine-id or a new GUID and then saved in application settings. Idle time comes from a
 * native shim library and the firewall check from a shell pipeline over lsmod. Admin status,
 * custom information and certificate-free members return fixed values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Stratus.LinuxClient.Config;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility;

namespace Stratus.LinuxClient.Shared
{
    public class SystemInfo : ISystemInformationProvider
    {
        private readonly ApplicationSettings _applicationSettings;
        private const string DeviceIdPref = "DeviceId";

        /// <summary>
        /// Bound to the native "shim" library; the library is loaded on first use, so a missing
        /// library surfaces as an exception when SystemIdleTime is read.
        /// </summary>
        [DllImport("shim", EntryPoint = "shim_get_system_idle_time")]
        private static extern Int32 shim_get_system_idle_time();

        public SystemInfo()
        {
            // A separate ApplicationSettings instance opened without defaults; it is used only to
            // keep the device ID.
            _applicationSettings = new ApplicationSettings(null);
            _applicationSettings.Open();
        }

        /// <summary>
        /// Rebuilt on every read: os-release is read three times, and the DeviceInfo property
        /// builds a new DeviceInfo that calls GetDeviceId again.
        /// </summary>
        public Os OsInformation
        {
            get
            {
                var osName = GetOsName();
                var idLike = GetIdLike();
                var osVersion = GetOsVersion();
                var osArch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
                return new Os(osName, "linux", osVersion, "desktop", osArch, DeviceInfo.MachineName, idLike);
            }
        }

        /// <summary>
        /// A new instance on every read; GetDeviceId returns the stored ID after its first call.
        /// </summary>
        public DeviceInfo DeviceInfo => new DeviceInfo
        {
            DeviceId = GetDeviceId(),
            MachineName = Environment.MachineName,
            Platform = "desktop.linux.all"
        };

        /// <summary>
        /// The first valid GUID stored in settings is reused. Otherwise the ID comes from
        /// /etc/machine-id when it holds one, or from a random GUID, and is stored for later calls.
        /// </summary>
        private string GetDeviceId()
        {
            var storedId = _applicationSettings.GetValue(DeviceIdPref);

            if (!string.IsNullOrEmpty(storedId) && Guid.TryParse(storedId, out Guid guid))
            {
                return guid.ToString();
            }

            string deviceId;
            // machine-id holds 32 hex characters, the "N" format, with a trailing newline. An empty
            // or placeholder file falls back to a random ID.
            if (File.Exists("/etc/machine-id") && Guid.TryParse(File.ReadAllText("/etc/machine-id"), out var machineId))
            {
                // "D" writes the ID as 32 lowercase hex digits in 8-4-4-4-12 groups, so a
                // machine-id is stored with hyphens added.
                deviceId = machineId.ToString("D");
            }
            else
            {
                deviceId = Guid.NewGuid().ToString("D");
            }

            _applicationSettings.SetValue(DeviceIdPref, deviceId);
            return deviceId;
        }

        public bool IsAdmin()
        {
            return false;
        }

        public string GetClientVersion()
        {
            // Replaces "+" with "-", so "1.2.3+abc" becomes "1.2.3-abc".
            return global::Shared.Utility.Version.ApplicationVersion.Current().Version.Replace("+", "-");
        }

        public string GetLocale()
        {
            // Uses the installed UI culture, lowercased, so "en-US" becomes "en-us".
            return CultureInfo.InstalledUICulture.Name.ToLower();
        }

        public ComparableDictionary GetCustomSystemInformation()
        {
            // Always an empty dictionary.
            return new ComparableDictionary(new Dictionary<string, object>());
        }

        /// <summary>
        /// Splits os-release into lines, splits each line at "=", and returns the text after the
        /// first "=" of the first line whose name equals key, without surrounding double quotes:
        /// VERSION_ID="12" gives 12. A missing file, no matching line, or an IO or access error
        /// gives null.
        /// </summary>
        private static string SystemReleaseInformation(string key)
        {
            if (File.Exists("/etc/os-release"))
            {
                try
                {
                    var lines =
                        File.ReadAllText("/etc/os-release").Split(new[] {"\n", Environment.NewLine},
                            StringSplitOptions.None);
                    var matchingLines = lines
                        .Select(line => line.Split(new[] {"="}, StringSplitOptions.None))
                        .Where(x => x[0] == key)
                        .ToArray();

                    if (matchingLines.Length > 0)
                    {
                        return matchingLines[0][1].Trim('\"');
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Log.Warn("Cannot read /etc/os-release file. " + e.Message);
                }
            }

            return null;
        }

        private static string GetOsName()
        {
            // Each of these three lookups falls back to "unknown" when os-release yields nothing.
            return SystemReleaseInformation("PRETTY_NAME") ?? "unknown";
        }

        private static string GetIdLike()
        {
            return SystemReleaseInformation("ID_LIKE") ?? "unknown";
        }

        private static string GetOsVersion()
        {
            return SystemReleaseInformation("VERSION_ID") ?? "unknown";
        }

        public bool IsFirewallEnabled()
        {
            // True when lsmod output contains any line with "ip_tables"; empty or null output
            // counts as disabled.
            var res = ConsoleExecutor.ExecuteShell("lsmod | grep ip_tables");
            return !string.IsNullOrEmpty(res);
        }

        public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();

        /// <summary>
        /// Each read calls into the native library; no value is cached.
        /// </summary>
        public int SystemIdleTime => shim_get_system_idle_time();
    }
}
