/*
 * Supplies the macOS file-permission step for the shared device script handler. Each file gets
 * mode 0744 through a chmod system call: the owner can read, write and run it, while group and
 * others may only read.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Mono.Unix.Native;

namespace Stratus.OsxClient.Shared {
    public class DeviceScriptHandlerOsx : DeviceScriptHandler {
        public DeviceScriptHandlerOsx(ISettingsManager settingsManager) : base(settingsManager) { }

        protected override void SetFilePermissions(string filePath) {
            Syscall.chmod (filePath, FilePermissions.S_IRWXU | FilePermissions.S_IRGRP | FilePermissions.S_IROTH);
        }
    }
}
