using Mono.Unix.Native;
using Shared.Client.Logic.Components.AutoUpdate;

namespace Stratus.LinuxClient.Shared
{
    public class LinuxFileDownloader : FileDownloader
    {
        public LinuxFileDownloader(string downloadDestinationPath) : base(downloadDestinationPath)
        {
        }

        /// <summary>
        /// Owner only (0700): the folder lies in the shared temporary directory.
        /// </summary>
        public override void SetFolderPermission(string path)
        {
            Syscall.chmod(path, FilePermissions.S_IRWXU);
        }
    }
}
