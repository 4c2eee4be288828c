/*
 * Extends the configurator into the service's settings manager. Most values are fixed and their
 * setters ignored: auto start and user approval are true, remember-me is false, and there is no
 * selected provider or installer path. The controller URL, preferred provider and authentication
 * certificate name come from the configuration file. Of the timeouts, only the script timeout can
 * be configured, and the rest keep their defaults.
 */
using System;
using System.IO;
using Stratus.LinuxClient.Resources;
using Shared.Client;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Url;

namespace Stratus.LinuxClient.Shared.Service
{
    internal class ServiceSettingsManager : ServiceConfigurator, ISettingsManager
    {
        public bool IsService { get; set; } = true;

        public ServiceSettingsManager(FileConfigurator fileConfigurator) : base(fileConfigurator)
        {
        }

        public TimeoutSettings TimeoutSettings
        {
            get
            {
                var defaults = TimeoutSettings.DefaultTimeouts;
                // The default's RunScriptTimeout is passed as the fallback, so a missing entry
                // leaves the default timeout unchanged.
                var scriptTimeout = FileConfigurator.ReadInt(FileConfigurator.SettingsSectionIdentifier,
                    FileConfigurator.RunScriptTimeOutIdentifier, defaults.RunScriptTimeout);
                // Rebuilt from the defaults with only the script timeout replaced, each time the
                // property is read.
                return new TimeoutSettings(defaults.ConnectionTimeout, defaults.RequestTimeout, defaults.DownloadTimeout,
                    scriptTimeout, defaults.RetryInterval, defaults.DeviceClaimsUpdateInterval);
            }
        }

        public bool AutoStart
        {
            get => true;
            set { }
        }

        public bool HasUserApproval
        {
            get => true;
            set { }
        }

        /// <summary>
        /// Held only in memory for this instance and never written to a file.
        /// </summary>
        public string ManagedAppConfig { get; set; }

        public Uri ControllerUrl
        {
            // The stored string is normalized on every read, and assignments are discarded.
            get => UrlFormatter.NormalizedControllerUrl(ServiceControllerUrl);
            set { }
        }

        public byte[] SelectedProvider
        {
            get => null;
            set { }
        }

        public string PreferredProvider => ServiceProvider;
        public bool DefaultRememberMe => false;

        public string PreferredAuthenticationCertificateName => ServiceAuthenticationCertificateName;

        /// <summary>
        /// Example: with XDG_CACHE_HOME unset and HOME=/home/u this yields
        /// "/home/u/.cache/evsatixsdp-service/scripts/", always with a trailing separator.
        /// </summary>
        public string ScriptsPath
            =>
                $"{Path.Combine(Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ?? Path.Combine(Constants.HomeDir, ".cache"), "evsatixsdp-service", "scripts")}{Path.DirectorySeparatorChar}";

        public string InstallerDownloadDestinationPath => null;

        public string InstallerDownloadTemporaryPath => null;

        /// <summary>
        /// Kept in memory only, so it resets when a new manager is created.
        /// </summary>
        public bool HasPendingVersionUpdate { get; set; }

        public void Wipe()
        {
        }
    }
}
