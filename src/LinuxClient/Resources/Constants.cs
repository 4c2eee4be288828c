/*
 * Holds process-wide values: the UI port and the HOME, XDG config and XDG data directories, which
 * are read once when the type is first used. Each directory value is null when its variable is
 * unset.
 */
using System;

namespace Stratus.LinuxClient.Resources
{
    public static class Constants
    {
        //UI socket port number
        public const int UiPort = 29000;
        public static String HomeDir = Environment.GetEnvironmentVariable("HOME");
        public static String ConfigDir = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        public static String DataDir = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// With HOME unset this becomes "/.config".
        /// </summary>
        public static String ConfigDirFromHome = $"{HomeDir}/.config";
    }
}
