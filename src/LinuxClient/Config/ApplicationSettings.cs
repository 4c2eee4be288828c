/*
 * Keeps application data in an appSettings-style file under the XDG data directory, or under
 * HOME/.local/share when that variable is unset. After each open and each write it makes the file
 * readable and writable by its owner only.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Mono.Unix;
using Mono.Unix.Native;
using Stratus.LinuxClient.Resources;

namespace Stratus.LinuxClient.Config
{
    public class ApplicationSettings : ConfigFile
    {
        protected const string ConfigFileName = "application.data";
        protected const string DefaultConfigFilePath = ".local/share";
        protected const string DefaultConfigFileDir = "evsatixsdp-service";

        /// <summary>
        /// The file lives in XDG_DATA_HOME/evsatixsdp-service when that is set, otherwise in
        /// HOME/.local/share/evsatixsdp-service.
        /// </summary>
        public ApplicationSettings(Dictionary<string, string> defaultKeys = null) : base(
            ConfigFileName,
            GetFilePath(DefaultConfigFilePath, DefaultConfigFileDir, Constants.DataDir) , 
            defaultKeys)
        {
        }

        private static string GetAppDataHome()
        {
            return Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        }

        protected override void PostOpen(Configuration configurationFile)
        {
            // S_IRUSR | S_IWUSR is mode 0600. ConfigFile.Open and SetValue call PostOpen after
            // every save, so the mode is applied again each time the file is written.
            var permissions = FilePermissions.S_IRUSR | FilePermissions.S_IWUSR;
            Syscall.chmod(configurationFile.FilePath, permissions);
        }
    }
}
