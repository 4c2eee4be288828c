using System;
using System.Collections.Generic;
using System.IO;
using Shared.Debug;

namespace Stratus.LinuxClient.Shared.Service
{
    /// <summary>
    /// The administrator file: an INI file with the sections [Credentials] and [Settings].
    /// Sections and keys are matched case-insensitively; lines starting with ';' or '#' are
    /// comments. A missing file reads as empty.
    /// </summary>
    public class FileConfigurator
    {
        public const string CredentialsSectionIdentifier = "Credentials";
        public const string SettingsSectionIdentifier = "Settings";
        public const string ControllerUrlIdentifier = "ControllerUrl";
        public const string ServiceProviderIdentifier = "Provider";
        public const string UsernameIdentifier = "Username";
        public const string PasswordIdentifier = "Password";
        public const string TrustedCertificatePathIdentifier = "TrustedCertificatePath";
        public const string AuthenticationCertificatePathIdentifier = "AuthenticationCertificatePath";
        public const string AuthenticationCertificatePasswordIdentifier = "AuthenticationCertificatePassword";
        public const string RunScriptTimeOutIdentifier = "RunScriptTimeout";

        private readonly string _path;
        private Dictionary<string, Dictionary<string, string>> _sections;

        public FileConfigurator(string path)
        {
            _path = path;
            Reload();
        }

        /// <summary>
        /// The trimmed value, or null when the section or key is missing.
        /// </summary>
        public string Read(string section, string key)
        {
            return _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : null;
        }

        public int ReadInt(string section, string key, int defaultValue)
        {
            return int.TryParse(Read(section, key), out var value) ? value : defaultValue;
        }

        public void Reload()
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var rawLine in File.ReadAllLines(_path))
                {
                    var line = rawLine.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        var name = line.Substring(1, line.Length - 2).Trim();
                        if (!sections.TryGetValue(name, out current))
                        {
                            sections[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        }
                    }
                    else if (line.Length > 0 && line[0] != ';' && line[0] != '#' && line.Contains('='))
                    {
                        var separator = line.IndexOf('=');
                        current[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.Error($"Unable to read the administrator file {_path}: {e.Message}");
            }
            _sections = sections;
        }
    }
}
