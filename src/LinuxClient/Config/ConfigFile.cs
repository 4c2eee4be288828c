/*
 * Wraps a .NET mapped exe configuration file and stores string key/value pairs in its appSettings
 * section. Open must run first: it loads the file, adds any default keys it lacks, saves, and then
 * calls the PostOpen hook that subclasses override. GetValue, GetBoolean, GetAllKeysStartWith and
 * RemoveValue work on the copy loaded last. SetValue reloads the file from disk before it changes
 * and saves it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace Stratus.LinuxClient.Config
{
    public abstract class ConfigFile
    {
        private readonly string _configFileName;
        private readonly string _configFilePath;
        private readonly Dictionary<string, string> _defaultKeys;
        /// <summary>
        /// Stays null until Open or SetValue loads the file, so reading or removing before then
        /// dereferences null.
        /// </summary>
        private Configuration _configurationFile;

        protected ConfigFile(string configFileName, string configFilePath, Dictionary<string, string> defaultKeys = null)
        {
            _configFileName = configFileName;
            _configFilePath = configFilePath;
            // A null argument becomes an empty map, so the loop in Open runs zero times and needs
            // no null check.
            _defaultKeys = defaultKeys ?? new Dictionary<string, string>();
        }

        private string GetConfigurationFilePath()
        {
            return Path.Combine(_configFilePath, _configFileName);
        }

        public void Wipe()
        {
            try
            {
                // Any failure is swallowed. The loaded configuration object is left as it was and
                // can still be saved back.
                File.Delete(GetConfigurationFilePath());
            }
            catch
            {
                    // ignored
            }
        }

        public void Open()
        {
            OpenFile();
            // Exists checks the freshly loaded file, so a default only fills in a missing key and
            // never overwrites a stored value.
            foreach (var keyValue in _defaultKeys.Where(defaultPair => !Exists(defaultPair.Key)))
            {
                SetConfigValue(keyValue.Key, keyValue.Value);
            }
            _configurationFile.Save(ConfigurationSaveMode.Modified);
            PostOpen(_configurationFile);
        }

        protected virtual void PostOpen(Configuration configurationFile)
        {

        }

        /// <summary>
        /// The result always ends with a slash, for example ("/home/u/.local/share",
        /// "evsatixsdp-service") gives "/home/u/.local/share/evsatixsdp-service/". Path.Combine
        /// then appends the file name.
        /// </summary>
        protected static string CreateFullPath(string path, string dir)
        {
            return $"{path}/{dir}/";
        }

        /// <summary>
        /// When optionalEnv is set, for example "/x", the result is "/x/{filedir}/". When it is
        /// null or empty, the result is HOME/{filepath}/{filedir}/, and an unset HOME interpolates
        /// as empty, giving "//{filepath}/{filedir}/".
        /// </summary>
        protected static string GetFilePath(string filepath, string filedir, string optionalEnv)
        {
            var path = optionalEnv;
            if (!string.IsNullOrEmpty(path))
            {
                return CreateFullPath(path, filedir);
            }
            path = GetHomeDir();
            return CreateFullPath($"{path}/{filepath}", filedir);
        }

        private static string GetHomeDir()
        {
            return Environment.GetEnvironmentVariable("HOME");
        }

        public bool GetBoolean(string key, bool defaultValue = false)
        {
            var result = GetValue(key);
            // A missing key yields null, and TryParse then fails, so the default is returned.
            // Parsing ignores case, so "true" and "True" both read as true.
            return bool.TryParse(result, out var parsedResult) ? parsedResult : defaultValue;
        }

        public void SetBoolean(string key, bool value)
        {
            // bool.ToString writes "True" or "False", which GetBoolean parses back.
            SetValue(key, value.ToString());
        }

        public string GetValue(string key)
        {
            return _configurationFile.AppSettings.Settings[key]?.Value;
        }

        /// <summary>
        /// Reopening first means values written to the file by others since the last load are kept,
        /// not overwritten by a stale copy.
        /// </summary>
        public void SetValue(string key, string val)
        {
            OpenFile();
            SetConfigValue(key, val);
            _configurationFile.Save(ConfigurationSaveMode.Modified);
            PostOpen(_configurationFile);
        }

        /// <summary>
        /// Adds the key when it is missing, so SetValue never creates a duplicate entry.
        /// </summary>
        private void SetConfigValue(string key, string val)
        {
            if (Exists(key))
            {
                _configurationFile.AppSettings.Settings[key].Value = val;
            }
            else
            {
                _configurationFile.AppSettings.Settings.Add(key, val);
            }
        }

        private void OpenFile()
        {
            var configFile = GetConfigurationFilePath();
                var configFileMap = new ExeConfigurationFileMap
                    {ExeConfigFilename = configFile};
            _configurationFile = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
        }

        private bool Exists(string key)
        {
            return _configurationFile.AppSettings.Settings[key] != null;
        }

        public List<string> GetAllKeysStartWith(string prefix)
        {
            // An empty prefix matches every key.
            return _configurationFile.AppSettings.Settings.AllKeys.Where(key => key.StartsWith(prefix)).ToList();
        }
        
        /// <summary>
        /// Unlike SetValue, this works on the copy loaded last and does not call PostOpen
        /// afterwards.
        /// </summary>
        public void RemoveValue(string key)
        {
            _configurationFile.AppSettings.Settings.Remove(key);
            _configurationFile.Save(ConfigurationSaveMode.Modified);
        }
    }
}
