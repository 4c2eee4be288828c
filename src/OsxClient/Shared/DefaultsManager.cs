using System;
using System.IO;
using Shared.Client;
using Shared.Client.App.Interfaces;

namespace Stratus.OsxClient.Shared
{
    /// <summary>
    /// Backs ISettingsManager with UserSettings under fixed key names; renaming a constant orphans
    /// values already stored.
    /// </summary>
    public class DefaultsManager : ISettingsManager
    {
        private const string CONTROLLER_URL = "controller_url";
        private const string SELECTED_PROVIDER = "selected_provider";
        private const string RUN_SCRIPT_TIMEOUT = "run_script_timeout";
        private const string AUTOSTART = "autostart";
        private const string AUTOSAML = "autosaml";
        private const string DISPLAY_NAME = "display_name";
        private const string PENDING_UPDATE = "pending_update";
        private const string USER_APPROVAL = "user_approval";
        private const string PROFILE = "profile";

        private readonly UserSettings _userSettings = new UserSettings();

        public DefaultsManager()
        {
            // Only the script timeout can be changed by the user; it defaults to 5000. The other
            // timeout values are fixed.
            var defaults = TimeoutSettings.DefaultTimeouts;
            TimeoutSettings = new TimeoutSettings(defaults.ConnectionTimeout, defaults.RequestTimeout, defaults.DownloadTimeout,
                _userSettings.GetInteger(RUN_SCRIPT_TIMEOUT, defaults.RunScriptTimeout), defaults.RetryInterval,
                defaults.DeviceClaimsUpdateInterval);
        }
        public bool IsService { get; set; }

        public Uri ControllerUrl
        {
            get
            {
                var value = _userSettings.GetString(CONTROLLER_URL, null);
                // An empty string is treated the same as a missing URL, but a malformed value
                // throws UriFormatException.
                return string.IsNullOrEmpty(value) ? null : new Uri(value);
            }
            set
            {
                // Assigning null removes the key, so the getter then falls back to its default
                // again.
                if (value != null)
                {
                    _userSettings.SetString(CONTROLLER_URL, value.ToString());
                }
                else
                {
                    _userSettings.Remove(CONTROLLER_URL);
                }
            }
        }

        public byte[] SelectedProvider
        {
            get => _userSettings.GetBytes(SELECTED_PROVIDER);
            set
            {
                if (value != null)
                {
                    _userSettings.SetBytes(SELECTED_PROVIDER, value);
                }
                else
                {
                    _userSettings.Remove(SELECTED_PROVIDER);
                }
            }
        }

        public bool DefaultRememberMe => false;

        public string PreferredAuthenticationCertificateName => null;

        public bool AutoStart
        {
            get => _userSettings.GetBool(AUTOSTART);
            set => _userSettings.SetBool(AUTOSTART, value);
        }

        public bool AutoSaml
        {
            get => _userSettings.GetBool(AUTOSAML);
            set => _userSettings.SetBool(AUTOSAML, value);
        }

        public string DisplayName
        {
            get => _userSettings.GetString(DISPLAY_NAME, null);
            set => _userSettings.SetString(DISPLAY_NAME, value);
        }
        
        public string Profile
        {
            get => _userSettings.GetString(PROFILE, null);
            set => _userSettings.SetString(PROFILE, value);
        }

        public bool HasPendingVersionUpdate
        {
            get => _userSettings.GetBool(PENDING_UPDATE);
            set => _userSettings.SetBool(PENDING_UPDATE, value);
        }

        public bool HasUserApproval
        {
            get => _userSettings.GetBool(USER_APPROVAL);
            set => _userSettings.SetBool(USER_APPROVAL, value);
        }

        public string ManagedAppConfig { get; set; }

        public TimeoutSettings TimeoutSettings { get; private set; }

        /// <summary>
        /// The trailing separator is part of the value, so callers may append file names directly.
        /// </summary>
        public string ScriptsPath => Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".evsatixsdp", "scripts")  + Path.DirectorySeparatorChar;
        public string InstallerDownloadDestinationPath => "/tmp/.evsatixsdp-updates/";
        public string InstallerDownloadTemporaryPath =>  Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".evsatixsdp", "updates")  + Path.DirectorySeparatorChar;
        
        public void Wipe()
        {
            _userSettings.Wipe();
        }
    }
}
