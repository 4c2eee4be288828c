/*
 * Moves a downloaded macOS installer from the temporary download folder into the install
 * destination, and checks an installer's signing origin. The base VersionUpdateLogic receives the
 * temp path and a MacFileDownloader that writes there. StartUpdating later picks the newest file
 * in that folder and moves it. VerifyInstaller runs the spctl assessment through a shell and
 * accepts only one exact origin line.
 */
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility;
using Mono.Unix;
using Mono.Unix.Native;
using System;

namespace Stratus.OsxClient.Shared
{
    public class MacVersionUpdateLogic: VersionUpdateLogic
    {
        /// <summary>
        /// Folder that receives the installer; the chosen file is moved inside it and keeps its
        /// file name.
        /// </summary>
        private readonly string _installerDownloadDestinationPath;

        public MacVersionUpdateLogic(ISettingsManager defaultsManager, IActionCenterProvider actionCenter,
            string installerDownloadTempPath, string installerDownloadDestinationPath)
            : base(defaultsManager, actionCenter, installerDownloadTempPath, new MacFileDownloader(installerDownloadTempPath))
        {
            _installerDownloadDestinationPath = installerDownloadDestinationPath;
        }

        /// <summary>
        /// Returns true only after a file was moved. An empty folder or an IOException yields
        /// false, and other exception types propagate to the caller.
        /// </summary>
        public override bool StartUpdating()
        {
            try
            {
                var downloadDir = new DirectoryInfo(InstallerDownloadTempPath);
                var filters = new[]{"*.*"};
                var lastDownloadedFile = "";
                // Starting at DateTime.MinValue lets any file win the first comparison. The strict
                // greater-than keeps the first file seen when write times tie.
                var lastDate = DateTime.MinValue;
                foreach (var filter in filters)
                {
                    foreach(var currentFile in downloadDir.GetFiles(filter))
                    {
                        if (currentFile.LastWriteTime > lastDate)
                        {
                            lastDate = currentFile.LastWriteTime;
                            lastDownloadedFile = currentFile.ToString();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(lastDownloadedFile))
                {
                    // Only the parent of the destination path is created here, with mode 0755
                    // (owner rwx, group and others read and execute).
                    var destinationDir = Directory.GetParent(_installerDownloadDestinationPath);
                    if (!destinationDir.Exists)
                    {
                        destinationDir.Create();
                        Syscall.chmod(destinationDir.FullName, FilePermissions.S_IRWXU | FilePermissions.S_IRGRP | FilePermissions.S_IXGRP |
                            FilePermissions.S_IROTH | FilePermissions.S_IXOTH);
                    }
                    // For example, a temp file named update.pkg with destination "/x/dl" lands at
                    // "/x/dl/update.pkg".
                    var destFilePath = Path.Combine(_installerDownloadDestinationPath, Path.GetFileName(lastDownloadedFile));
                    // File.Move throws IOException when the target already exists, and that
                    // exception lands in the catch below.
                    File.Move(lastDownloadedFile, destFilePath);
                    SettingsManager.HasPendingVersionUpdate = false;

                    return true;
                }
                else
                {
                    Log.Warn("Download file has gone, unable to start updating for now");
                }
            }
            catch (IOException e)
            {
                Log.Error($"Error while starting update: {e.Message}");
                ShowError(new ErrorMessage(DisplayMessages.ClientUpdateStartError));
            }
            // Reached on the warning and error paths, so the pending flag ends false in every
            // outcome that does not throw, as it does after a successful move.
            SettingsManager.HasPendingVersionUpdate = false;
            return false;
        }

        
        /// <summary>
        /// Installers are signed Application Development Certificate to be able to integrate Apple Webkit API however we
        /// need to validate it came from a Developer Id origin so download process on Mac will essentially verified and
        /// trusted upon the verification Policy exceptions grant below.
        /// Policy exceptions:
        ///   spctl -a -t open --context context:primary-signature -vvvv "origin_of_installer.pkg" 
        /// For previous GateKeeper inland verification
        ///   spctl -a -t exec -vv "origin_of_installer.pkg"
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        protected override bool VerifyInstaller(string filePath)
        {
            // The path is embedded in a shell command inside both single and double quotes. Any
            // quote, dollar sign, backtick or backslash therefore causes a refusal before anything
            // is run.
            if (filePath == null || filePath.IndexOfAny(new[] {'\'', '"', '$', '`', '\\'}) >= 0)
            {
                return false;
            }
            // The doubled braces in the interpolated string become literal braces in the awk
            // program. The 2>&1 redirect sends spctl's stderr into the pipe so awk can filter it.
            var originData =
                 ConsoleExecutor.Execute("/bin/sh",
                     $"-c 'spctl -a -t open --context context:primary-signature -vvvv \"{filePath}\" 2>&1 | awk \"/origin/{{print $2}}\"'");
            // The comparison is exact and case-sensitive against one fixed Developer ID
            // Application origin line.
            return originData == "origin=Developer ID Application: ELDEMEX TECHNOLOGIES, INC. (YOUR_TEAM_ID)";
        }
    }
}
