/*
 * Gives the shared FileDownloader a macOS way to set folder permissions. A chmod system call
 * applies mode 0755, which is full access for the owner and read plus traverse for group and
 * others.
 */
using Mono.Unix;
using Mono.Unix.Native;
using Shared.Client.Logic.Components.AutoUpdate;

namespace Stratus.OsxClient.Shared
{
   
    public class MacFileDownloader : FileDownloader
    {
        public MacFileDownloader(string downloadDestinationPath) : base(downloadDestinationPath)
        {
            
        }

        public override void SetFolderPermission(string path)
        {
            Syscall.chmod(path, FilePermissions.S_IRWXU | FilePermissions.S_IRGRP | FilePermissions.S_IXGRP |
                FilePermissions.S_IROTH | FilePermissions.S_IXOTH);
        }
    }
}
