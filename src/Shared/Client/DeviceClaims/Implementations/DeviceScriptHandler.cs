using System.Diagnostics;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Runs a script sent by the controller and gives its trimmed output. A script still running
    /// after RunScriptTimeout milliseconds is killed and gives what it printed so far.
    /// </summary>
    public class DeviceScriptHandler
    {
        private readonly ISettingsManager _settingsManager;

        public DeviceScriptHandler(ISettingsManager settingsManager)
        {
            _settingsManager = settingsManager;
        }

        public string Run(string name, string content)
        {
            Directory.CreateDirectory(_settingsManager.ScriptsPath);
            var path = _settingsManager.ScriptsPath + name;
            File.WriteAllText(path, content);
            SetFilePermissions(path);

            using (var process = Process.Start(new ProcessStartInfo(path) {UseShellExecute = false, RedirectStandardOutput = true}))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(_settingsManager.TimeoutSettings.RunScriptTimeout))
                {
                    Log.Warn($"Script '{name}' ran past {_settingsManager.TimeoutSettings.RunScriptTimeout} ms and was killed");
                    process.Kill(true);
                }
                return output.Wait(1000) ? output.Result.Trim() : "";
            }
        }

        protected virtual void SetFilePermissions(string filePath)
        {
            File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}
