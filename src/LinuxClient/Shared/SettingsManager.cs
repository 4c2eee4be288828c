/*
 * Holds client preferences in two stores: ApplicationSettings for the username, selected provider,
 * first-start flag, device-level keys and encrypted values, and UserSettings for the controller
 * URL, logging flags, display name, approval and pending-update flag. The constructor opens both
 * with their defaults, builds TimeoutSettings from any stored overrides, and resolves the
 * installer download folders once. SecureStore and SecureFetch encrypt and decrypt each value with
 * its own key name; SecureFetch moves values in the legacy format to the current one and deletes
 * entries it cannot read. Renaming helpers move encrypted entries by decrypting under the old name
 * and encrypting again under the new one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Stratus.LinuxClient.Config;
using Stratus.LinuxClient.Resources;
using Shared.Client.App.Interfaces;
using Shared.Cryptography;
using Shared.Debug;
using ILog = Shared.Debug.ILog;
using Log = Shared.Debug.Log;
using Resources = Shared.Client.Resources.Resources;
using System.Security.Cryptography;
using Shared.Client;

namespace Stratus.LinuxClient.Shared
{
    public class SettingsManager : ISettingsManager
    {
        private const string ControllerUrlPref = "ControllerUrl";
        private const string PreferredProviderPref = "PreferredProvider";
        private const string SelectedProviderPref = "SelectedProvider";
        private const string LogLevelPref = "LogLevel";
        private const string LogToConsolePref = "LogToConsole";
        private const string LogToFilePref = "LogToFile";
        private const string LogToSyslogPref = "LogToSyslog";
        private const string UsernamePref = "Username";
        private const string RunScriptTimeoutPref = "runScriptTimeout";
        private const string DeviceClaimsUpdateIntervalPref = "deviceClaimsUpdateInterval";
        private const string FirstStartPref = "firstStartPref";
        private const string UserApprovalPref = "userApprovalPref";
        private const string DisplayNamePref = "displayNamePref";
        private const string HasPendingVersionUpdatePref = "hasPendingVersionUpdate";

        private readonly ApplicationSettings _applicationSettings;
        private readonly UserSettings _userSettings;

        public TimeoutSettings TimeoutSettings { get; }

        /// <summary>
        /// FirstStartPref starts as "true" in the store; this is separate from the false fallback
        /// given in the FirstStart getter.
        /// </summary>
        private readonly Dictionary<string, string> _applicationSettingsDefaults = new Dictionary<string, string>
        {
            {FirstStartPref, "true"},
        };

        /// <summary>
        /// The empty controller URL default is read as "no controller" by the ControllerUrl getter,
        /// which returns null for it.
        /// </summary>
        private readonly Dictionary<string, string> _userSettingsDefaults = new Dictionary<string, string>
        {
            {ControllerUrlPref, ""},
            {LogLevelPref, "Info"},
        };

        public SettingsManager()
        {
            _applicationSettings = new ApplicationSettings(_applicationSettingsDefaults);
            _applicationSettings.Open();
            _userSettings = new UserSettings(_userSettingsDefaults);
            _userSettings.Open();

            // Only the run-script timeout and the device-claims interval can be overridden from
            // application settings; a missing or non-integer value such as "abc" fails TryParse
            // and the default is used. All other timeouts always come from the defaults.
            var defaults = TimeoutSettings.DefaultTimeouts;
            if (!int.TryParse(_applicationSettings.GetValue(RunScriptTimeoutPref), out int runScriptTimeout))
            {
                runScriptTimeout = defaults.RunScriptTimeout;
            }

            if (!int.TryParse(_applicationSettings.GetValue(DeviceClaimsUpdateIntervalPref),
                out int deviceClaimsUpdateInterval))
            {
                deviceClaimsUpdateInterval = defaults.DeviceClaimsUpdateInterval;
            }

            TimeoutSettings = new TimeoutSettings(defaults.ConnectionTimeout,
                defaults.RequestTimeout,
                defaults.DownloadTimeout,
                runScriptTimeout,
                defaults.RetryInterval,
                deviceClaimsUpdateInterval);
            // Both paths are fixed for the lifetime of this instance. The temporary folder gets a
            // random name, so each SettingsManager points at a different folder, which is not
            // created here.
            InstallerDownloadDestinationPath = GetUserDownloadFolder();
            InstallerDownloadTemporaryPath = GetUniqueTempFolder(".evsatixsdp-updates");
        }

        /// <summary>
        /// Held only in memory and not persisted.
        /// </summary>
        public bool IsService { get; set; }

        public bool IsLogToConsole
        {
            get => _userSettings.GetBoolean(LogToConsolePref, defaultValue: true);
            set => _userSettings.SetBoolean(LogToConsolePref, value);
        }

        public bool IsLogToFile
        {
            get => _userSettings.GetBoolean(LogToFilePref, defaultValue: true);
            set => _userSettings.SetBoolean(LogToFilePref, value);
        }

        public bool IsLogToSyslog
        {
            get => _userSettings.GetBoolean(LogToSyslogPref, defaultValue: true);
            set => _userSettings.SetBoolean(LogToSyslogPref, value);
        }

        public bool FirstStart
        {
            get => _applicationSettings.GetBoolean(FirstStartPref, defaultValue: false);
            set => _applicationSettings.SetBoolean(FirstStartPref, value);
        }

        /// <summary>
        /// Stored in application settings; SecureStorage uses it to find the matching keyring
        /// password.
        /// </summary>
        public string Username
        {
            get => _applicationSettings.GetValue(UsernamePref);
            set => _applicationSettings.SetValue(UsernamePref, value);
        }

        public string DisplayName
        {
            get => _userSettings.GetValue(DisplayNamePref);
            set => _userSettings.SetValue(DisplayNamePref, value);
        }

        /// <summary>
        /// Read-only here; a missing or unparsable stored value yields Info.
        /// </summary>
        public LogLevel LogLevel
        {
            get
            {
                if (Enum.TryParse(_userSettings.GetValue(LogLevelPref), out LogLevel level))
                {
                    return level;
                }

                return LogLevel.Info;
            }
        }

        /// <summary>
        /// The getter has a side effect: a stored value that is not an absolute URI, such as
        /// "host/path", is overwritten with an empty string, so later reads return null without
        /// checking it again.
        /// </summary>
        public Uri ControllerUrl
        {
            get
            {
                var controllerUrl = _userSettings.GetValue(ControllerUrlPref);
                if (string.IsNullOrEmpty(controllerUrl))
                {
                    return null;
                }

                if (Uri.IsWellFormedUriString(controllerUrl, UriKind.Absolute))
                {
                    return new Uri(controllerUrl);
                }

                // Reset invalid control url
                _userSettings.SetValue(ControllerUrlPref, "");
                return null;
            }

            set
            {
                // Null is stored as an empty string, which the getter turns back into null.
                var controllerUrl = "";
                if (value != null)
                {
                    controllerUrl = value.ToString();
                }

                _userSettings.SetValue(ControllerUrlPref, controllerUrl);
            }
        }

        /// <summary>
        /// Not stored in settings; the state is whatever AutostartHelper finds, and the setter only
        /// enables or disables when the requested state differs.
        /// </summary>
        public bool AutoStart
        {
            get => AutostartHelper.CheckAutostartExists();

            set
            {
                bool currentState = AutostartHelper.CheckAutostartExists();
                if (value && !currentState)
                {
                    AutostartHelper.EnableAutostart();
                }
                else if (!value && currentState)
                {
                    AutostartHelper.DisableAutostart();
                }
            }
        }

        public bool HasUserApproval
        {
            get => _userSettings.GetBoolean(UserApprovalPref, defaultValue: false);
            set => _userSettings.SetBoolean(UserApprovalPref, value);
        }

        /// <summary>
        /// Held only in memory for the lifetime of this instance.
        /// </summary>
        public string ManagedAppConfig { get; set; }

        public string PreferredProvider => _userSettings.GetValue(PreferredProviderPref);

        public bool DefaultRememberMe => false;

        public byte[] SelectedProvider
        {
            get
            {
                var base64SelectedProvider = _applicationSettings.GetValue(SelectedProviderPref);

                if (!string.IsNullOrEmpty(base64SelectedProvider))
                {
                    // A stored value that is not valid Base64 makes Convert.FromBase64String throw
                    // FormatException from this getter.
                    return Convert.FromBase64String(base64SelectedProvider);
                }

                return null;
            }

            set
            {
                string base64SelectedProvider = null;
                if (value != null)
                {
                    base64SelectedProvider = Convert.ToBase64String(value);
                }

                _applicationSettings.SetValue(SelectedProviderPref, base64SelectedProvider);
            }
        }

        public string PreferredAuthenticationCertificateName => null;

        public string GetValue(string key) => _applicationSettings.GetValue(key);

        public void StoreValue(string key, string value) => _applicationSettings.SetValue(key, value);

        public void RemoveValue(string key) => _applicationSettings.RemoveValue(key);

        /// <summary>
        /// The key name is passed to Crypto as well as used for storage, so a value must be
        /// decrypted under the same name it was written with; that is why the rename methods
        /// re-encrypt instead of moving raw values.
        /// </summary>
        public void SecureStore(string key, string value)
        {
            string encrypted = Crypto.Encrypt(value, key);
            StoreValue(key, encrypted);
        }

        /// <summary>
        /// Missing key gives null. A FormatException is logged and gives null while the stored
        /// value stays. A CryptographicException triggers one attempt to read the legacy format; if
        /// that also fails with a format or cryptographic error, the entry is deleted and null is
        /// returned.
        /// </summary>
        public string SecureFetch(string key)
        {
            string value = GetValue(key);
            if (value == null)
            {
                return null;
            }

            try
            {
                return Crypto.Decrypt(value, key);
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                if (e is CryptographicException)
                {
                    try
                    {
                        Log.Error($"Error while decrypting key '{key}' will try to migrate key from old encryption format");
                        // MigrateRijndaelToAes writes the value back in the current format, so
                        // later fetches of this key take the normal Decrypt path.
                        return MigrateRijndaelToAes(value, key);
                    }
                    catch (Exception e2) when (e2 is FormatException || e2 is CryptographicException)
                    {
                        Log.Error($"Error while migrating key '${key}'. Will delete it. " + e.Message);
                        RemoveValue(key);
                        return null;
                    }
                }
                Log.Error($"Error while decrypting key '${key}'. " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Fetch must come before RemoveValue because SecureFetch reads the old name.
        /// string.Replace changes every occurrence of oldPrefix in the name, not just the leading
        /// one: with "old_" to "new_", "old_a" becomes "new_a". A value that cannot be decrypted is
        /// removed with no new entry.
        /// </summary>
        public void RenameSecureKeys(string oldPrefix, string newPrefix)
        {
            var keys = _applicationSettings.GetAllKeysStartWith(oldPrefix);
            foreach (string oldName in keys)
            {
                string newName = oldName.Replace(oldPrefix, newPrefix);
                Log.Info($"Renaming key '${oldName}' to '${newName}'.");
                string value = SecureFetch(oldName);
                RemoveValue(oldName);
                if (value != null)
                {
                    SecureStore(newName, value);
                }
            }
        }

        /// <summary>
        /// Same move as RenameSecureKeys but lowercasing the whole name; a name that is already
        /// lowercase is removed and written back under the same name.
        /// </summary>
        public void MigrateCaseSensitiveKeys(string prefix)
        {
            var keys = _applicationSettings.GetAllKeysStartWith(prefix);
            foreach (string oldName in keys)
            {
                string newName = oldName.ToLowerInvariant();
                Log.Info($"Renaming key '${oldName}' to '${newName}'.");
                string value = SecureFetch(oldName);
                RemoveValue(oldName);
                if (value != null)
                {
                    SecureStore(newName, value);
                }
            }
        }

        /// <summary>
        /// Decrypts with the legacy routine and stores the plaintext again in the current format
        /// under the same key. Any exception from the legacy decrypt reaches the caller, where
        /// SecureFetch handles format and cryptographic errors.
        /// </summary>
        public string MigrateRijndaelToAes(string cipherText, string key)
        {
            string plainText = Crypto.DecryptLegacy(cipherText, key);
            SecureStore(key, plainText);
            return plainText;
        }

        public string ScriptsPath
        {
            get
            {
                // Uses XDG_CACHE_HOME when the variable is set and otherwise the home folder's
                // .cache, so the result is typically "<home>/.cache/evsatixsdp-service/scripts/"
                // with a trailing separator. It is rebuilt on every read and the directory is not
                // created here.
                var cacheDir = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") ??
                               Path.Combine(Constants.HomeDir, ".cache");
                var directoryName = Path.Combine(cacheDir, "evsatixsdp-service", "scripts");
                var separator = $"{Path.DirectorySeparatorChar}";
                return directoryName + separator;
            }
        }

        public string InstallerDownloadDestinationPath { get; }

        public string InstallerDownloadTemporaryPath { get; }

        /// <summary>
        /// Stored in user settings, so the flag survives restarts.
        /// </summary>
        public bool HasPendingVersionUpdate
        {
            get => _userSettings.GetBoolean(HasPendingVersionUpdatePref, defaultValue: false);
            set => _userSettings.SetBoolean(HasPendingVersionUpdatePref, value);
        }

        /// <summary>
        /// Wipes both stores; the in-memory download paths and TimeoutSettings stay as built.
        /// </summary>
        public void Wipe()
        {
            _applicationSettings.Wipe();
            _userSettings.Wipe();
        }

        /// <summary>
        /// Asks xdg-user-dir for the download folder, undoes its backslash escapes for spaces, "@"
        /// and "`", and makes sure the path ends with "/". Its output usually ends in a newline, so
        /// "/home/u/Downloads\n" fails the EndsWith check and becomes "/home/u/Downloads/". Any
        /// exception, such as the command being absent, is logged and "&lt;home&gt;/Downloads/" is
        /// returned.
        /// </summary>
        private static string GetUserDownloadFolder()
        {
            var defaultPath = Path.Combine(Constants.HomeDir, "Downloads/");
            try
            {
                using var p = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        FileName = "xdg-user-dir",
                        Arguments = "DOWNLOAD"
                    }
                };

                p.Start();
                // Output is read to the end before WaitForExit so the child cannot block on a full
                // output pipe while this side waits.
                var output =
                    p.StandardOutput.ReadToEnd().Replace("\\ ", " ").Replace("\\@", "@").Replace("\\`", "`");
                p.WaitForExit();
                return output.EndsWith("/") ? output : output.TrimEnd() + "/";
            }
            catch (Exception e)
            {
                Log.Error("Error getting xdg-user-dir DOWNLOAD. Error: " + e.Message);
            }

            return defaultPath;
        }

        private static string GetUniqueTempFolder(string baseName)
        {
            // Example: ".evsatixsdp-updates" becomes "<temp>/.evsatixsdp-updates-<random name>/",
            // where GetRandomFileName supplies a fresh name with a dot in it on each call.
            return Path.Combine(Path.GetTempPath(), $"{baseName}-" + Path.GetRandomFileName() + "/");
        }
    }
}
