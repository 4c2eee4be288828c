using System;
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Utility
{
    /// <summary>
    /// Runs a program and gives its trimmed standard output. The argument string is read by
    /// /bin/sh, so callers may quote arguments as in a shell. A program that cannot start is
    /// logged and gives "".
    /// </summary>
    public static class ConsoleExecutor
    {
        public static string Execute(string file, string arguments)
        {
            return ExecuteShell($"{file} {arguments}");
        }

        public static string ExecuteShell(string command)
        {
            try
            {
                var startInfo = new ProcessStartInfo("/bin/sh")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add(command);
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output.Trim();
                }
            }
            catch (Exception e)
            {
                Log.Error($"Unable to run '{command}': {e.Message}");
                return "";
            }
        }
    }
}
