/*
 * Keeps per-user settings in user.settings under the XDG config directory, or under HOME/.config
 * when that is unset. ConfigFile handles loading, defaults and saving, and no permission hook is
 * added. The directory comes from Constants.ConfigDir, which is read once per process.
 */
using System.Collections.Generic;

namespace Stratus.LinuxClient.Config
{
    public class UserSettings : ConfigFile
    {
        protected const string ConfigFileName = "user.settings";
        protected const string DefaultConfigFilePath = ".config";
        protected const string DefaultConfigFileDir = "evsatixsdp-service";

        /// <summary>
        /// Resolves to XDG_CONFIG_HOME/evsatixsdp-service when set, otherwise
        /// HOME/.config/evsatixsdp-service.
        /// </summary>
        public UserSettings(Dictionary<string, string> defaultKeys = null) : base(
            ConfigFileName, GetFilePath(DefaultConfigFilePath, DefaultConfigFileDir,
                Resources.Constants.ConfigDir), defaultKeys)
        {
        }
    }
}
