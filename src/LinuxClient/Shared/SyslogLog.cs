using System;
using System.Runtime.InteropServices;
using Mono.Unix.Native;
using Shared.Debug;
using Shared.Debug.Interfaces;

namespace Stratus.LinuxClient.Shared
{
    public class SyslogLog : ILogTarget
    {
        private static readonly IntPtr Identity = Marshal.StringToHGlobalAnsi("evsatixsdp");

        public SyslogLog()
        {
            Syscall.openlog(Identity, SyslogOptions.LOG_PID, SyslogFacility.LOG_USER);
        }

        public void Log(DateTime time, LogLevel level, string output)
        {
            var syslogLevel = level switch
            {
                LogLevel.Debug => SyslogLevel.LOG_DEBUG,
                LogLevel.Info => SyslogLevel.LOG_INFO,
                LogLevel.Warn => SyslogLevel.LOG_WARNING,
                LogLevel.Error => SyslogLevel.LOG_ERR,
                _ => SyslogLevel.LOG_CRIT
            };
            Syscall.syslog(SyslogFacility.LOG_USER, syslogLevel, output);
        }
    }
}
