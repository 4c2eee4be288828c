using System;
using System.IO;
using Stratus.LinuxClient.Resources;

namespace Stratus.LinuxClient.Shared
{
    /// <summary>
    /// Autostart is an XDG autostart entry, evsatixsdp.desktop in the user's autostart folder.
    /// </summary>
    public static class AutostartHelper
    {
        private static string AutostartFile =>
            Path.Combine(Constants.ConfigDir ?? Constants.ConfigDirFromHome, "autostart", "evsatixsdp.desktop");

        public static bool CheckAutostartExists()
        {
            return File.Exists(AutostartFile);
        }

        public static void EnableAutostart()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AutostartFile));
            File.WriteAllText(AutostartFile, "[Desktop Entry]\nType=Application\n" +
                                             $"Name={(global::Shared.Client.Resources.Resources.ApplicationName)}\n" +
                                             $"Exec={Environment.ProcessPath}\nX-GNOME-Autostart-enabled=true\n");
        }

        public static void DisableAutostart()
        {
            File.Delete(AutostartFile);
        }
    }
}
