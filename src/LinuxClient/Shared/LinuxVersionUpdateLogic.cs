/*
 * Downloads a Linux installer package, checks its signature with an external script, copies it
 * into the user's download folder and offers its path through the action center.
 * TriggerVersionUpdate starts the download. The downloader's completed event runs VerifyDownload,
 * and that process's exit runs VerifyFinished. VerifyFinished either deletes a package that fails
 * the check, or copies it (renaming on name clashes) and calls CreateUpgradeAction. If a file of
 * the same size already sits at the destination, that file is verified again through
 * VerifyExistingFinished instead of being copied. The pending flag and the verified path are kept
 * in fields for HasPendingVersionUpdate and ConfirmVersionUpdate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Debug = Shared.Debug;

namespace Stratus.LinuxClient.Shared
{
    public class LinuxVersionUpdateLogic : IVersionUpdateLogic
    {
        protected readonly global::Shared.Client.App.Interfaces.ISettingsManager DefaultsManager;
        private readonly string _installerDownloadTempPath;
        private readonly string _userDownloadDirectory;

        /// <summary>
        /// Set to true only in CreateUpgradeAction and never cleared in this class; it is also
        /// copied to the action center there.
        /// </summary>
        private bool _pendingUpdate;
        /// <summary>
        /// Path of the copied and verified package in the user's download folder; null until
        /// CreateUpgradeAction has run.
        /// </summary>
        private string _verifiedUpdateLink;
        private readonly IActionCenterProvider _actionCenter;
        private readonly LinuxFileDownloader _fileDownloader;
        /// <summary>
        /// Kept only so the download error handler can log which URL failed.
        /// </summary>
        private string _downloadUrl;
        /// <summary>
        /// Holds the most recently shown action; each ShowUpgradePath call replaces it.
        /// </summary>
        private NewClientUpdateAction _action;

        /// <summary>
        /// The downloader writes into the temporary path, and its two events drive the rest of the
        /// flow, so nothing happens after a download unless these subscriptions are made here.
        /// </summary>
        public LinuxVersionUpdateLogic(IActionCenterProvider actionCenter, string installerDownloadTempPath, string userDownloadDirectory)
        {
            _actionCenter = actionCenter;
            _installerDownloadTempPath = installerDownloadTempPath;
            _userDownloadDirectory = userDownloadDirectory;
            _fileDownloader = new LinuxFileDownloader(_installerDownloadTempPath);
            _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
            _fileDownloader.OnDownloadErrored += HandleOnDownloadErrored;
        }

        /// <summary>
        /// Returns true as soon as the download has been requested; success or failure arrives
        /// later through the downloader events.
        /// </summary>
        public bool TriggerVersionUpdate(string url)
        {
            _fileDownloader.Download(url);
            _downloadUrl = url;
            return true;
        }

        public bool HasPendingVersionUpdate()
        {
            return _pendingUpdate;
        }

        /// <summary>
        /// Shows the link to the last verified package again, using the path stored by
        /// CreateUpgradeAction.
        /// </summary>
        public void ConfirmVersionUpdate()
        {
            ShowUpgradePath(_verifiedUpdateLink);
        }

        /// <summary>
        /// Always returns false; this class installs nothing itself and only shows the package
        /// path.
        /// </summary>
        public bool StartUpdating()
        {
            return false;
        }

        public void CheckPostUpgrade()
        {
        }

        /// <summary>
        /// Runs from the Process Exited event, so sender is the finished verifier process and its
        /// exit code and full standard output can be read here. A package passes only when the exit
        /// code is not above zero and the output contains "GOODSIG".
        /// </summary>
        private void VerifyFinished(object sender, EventArgs e, string filePath)
        {
            var p = (Process)sender;
            var exitCode = p.ExitCode;
            var output = p.StandardOutput.ReadToEnd();

            Debug.Log.Info($"ExitCode: {exitCode}");
            Debug.Log.Info("output: " + output);

            // A rejected package is deleted along with its parent directory, the downloader's
            // temporary folder. Directory.Delete is not recursive, so a folder that still holds
            // other files throws an IOException, which is logged.
            if (exitCode > 0 || !output.Contains("GOODSIG"))
            {
                Debug.Log.Error(
                    $"Veryfying installer signature failed with {exitCode}:{output}. Deleting untrusted file.");
                try
                {
                    File.Delete(filePath);
                    Directory.Delete(Directory.GetParent(filePath).ToString());
                }
                catch (IOException exception)
                {
                    Debug.Log.Error("Error while deleting untrusted file: " + exception.Message);
                }

                return;
            }

            // The copy keeps the downloaded file name, so a clash with an earlier download is
            // resolved by RenameIfExists.
            var destination = Path.Combine(_userDownloadDirectory, Path.GetFileName(filePath));
            try
            {
                var origSize = new FileInfo(filePath).Length;
                // When a file of the same size already sits at the destination, the same path
                // comes back. The check below then treats it as an earlier copy of this package
                // and re-verifies it instead of copying. A taken name of another size makes the
                // copy fail.
                destination = RenameIfExists(origSize, destination);

                Debug.Log.Info("Copying file to: " + destination.Trim());
                if (File.Exists(destination) && new FileInfo(destination).Length == origSize)
                {
                    VerifyDownload(destination, VerifyExistingFinished);
                    return;
                }

                File.Copy(filePath, destination);
            }
            catch (IOException exception)
            {
                Debug.Log.Error("Error while copying file: " + exception.Message);
                return;
            }

            // Reached only after a successful copy, so the action always points at the copy in the
            // user's folder and not at the temporary file.
            CreateUpgradeAction(destination);
        }

        /// <summary>
        /// Shared last step of both verification paths: marks the update as pending, remembers the
        /// path for ConfirmVersionUpdate and shows it.
        /// </summary>
        private void CreateUpgradeAction(string filePath)
        {
            _pendingUpdate = true;
            _actionCenter.HasPendingVersionUpdate = _pendingUpdate;
            _verifiedUpdateLink = filePath;
            ShowUpgradePath(filePath);
        }

        /// <summary>
        /// Same signature check as VerifyFinished, but for a file already in the user's download
        /// folder; a failing file is only logged and left in place.
        /// </summary>
        private void VerifyExistingFinished(object sender, EventArgs e, string filePath)
        {
            var p = (Process)sender;
            var exitCode = p.ExitCode;
            var output = p.StandardOutput.ReadToEnd();

            if (exitCode > 0 || !output.Contains("GOODSIG"))
            {
                Debug.Log.Error(
                    $"Verifying signature of existing file {filePath} failed with {exitCode}:{output}.");
                return;
            }

            CreateUpgradeAction(filePath);
        }

        /// <summary>
        /// Picks a free name in the download folder by appending or raising a numeric suffix,
        /// recursing once per attempt. Example: "client.deb" taken by a file of another size
        /// becomes "client-1.deb" at try 1; if that is taken too, the first regex matches and
        /// "-1.deb" becomes "-2.deb" at try 2, and so on. Once tryNumber passes 9 the name is
        /// returned without any check. A same-size file stops the search and returns its path.
        /// </summary>
        private string RenameIfExists(long origSize, string destination, int tryNumber = 0)
        {
            if (!File.Exists(destination) || tryNumber > 9)
            {
                return destination;
            }

            if (new FileInfo(destination).Length == origSize)
            {
                return destination;
            }

            // Any name not ending in "rpm" is treated as a deb package when the suffix is
            // rewritten.
            string packageType = "deb";
            if (destination.EndsWith("rpm"))
            {
                packageType = "rpm";
            }

            var filename = Path.GetFileName(destination);
            if (Regex.IsMatch(filename, ".*-[0-9]\\.(deb|rpm)$"))
            {
                filename = filename.Replace($"-{tryNumber}.{packageType}", $"-{tryNumber+1}.{packageType}");
            }
            else if (Regex.IsMatch(filename, ".*\\.(deb|rpm)$"))
            {
                filename = filename.Replace($".{packageType}", $"-1.{packageType}");
            }

            destination = Path.Combine(_userDownloadDirectory, filename);
            return RenameIfExists(origSize, destination, tryNumber + 1);
        }

        /// <summary>
        /// Each call builds a new "show-link" action carrying the file path; cancelling it removes
        /// that same action from the action center.
        /// </summary>
        private void ShowUpgradePath(string destination)
        {
            var action = new NewClientUpdateAction
            {
                UpdateState = "show-link",
                UpdateLink = destination
            };
            _action = action;
            action.OnCancel += () => { RemoveRequest(action); };
            RequestNewInput(action);
        }

        /// <summary>
        /// Starts the signature script with the key file and the package path and returns at once;
        /// the result arrives in verifyCallback when the process exits. EnableRaisingEvents must be
        /// true or Exited never fires. If the process cannot start, the error is only logged, no
        /// callback runs and no update becomes pending.
        /// </summary>
        private void VerifyDownload(string filePath, Action<object, EventArgs, string> verifyCallback)
        {
            try
            {
                var p = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        FileName = "/opt/evsatix/cx-sig.py",
                        Arguments = "-K /opt/evsatix/evsatix.gpg -C \"" + filePath + "\"",
                    },
                    EnableRaisingEvents = true
                };

                // The process is disposed only after the callback, because the callback still
                // reads ExitCode and StandardOutput from it.
                p.Exited += (sender, e) => { verifyCallback(sender, e, filePath); p.Dispose(); };

                p.Start();
            }
            catch (Exception exception)
            {
                Debug.Log.Error("Error verifying package signature. Error: " + exception.Message);
            }
        }

        /// <summary>
        /// Every completed download goes through the signature check before anything is copied.
        /// </summary>
        private void HandleOnDownloadCompleted(string filePath)
        {
            VerifyDownload(filePath, VerifyFinished);
        }

        private void RequestNewInput(IAction action)
        {
            _actionCenter.RequestNewInput(action);
        }

        private void RemoveRequest(IAction action, bool silent = false)
        {
            _actionCenter.RemoveRequest(action, silent);
        }

        private void HandleOnDownloadErrored(Exception exception)
        {
            // Errors are only logged; no pending update is set and nothing is retried here.
            Debug.Log.Error($"Client update download error: {_downloadUrl} , {exception}");
        }
    }
}
