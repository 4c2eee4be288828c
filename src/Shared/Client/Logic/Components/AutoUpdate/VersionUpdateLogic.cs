using System.IO;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public interface IVersionUpdateLogic
    {
        /// <summary>
        /// Starts fetching the update at url.
        /// </summary>
        bool TriggerVersionUpdate(string url);

        bool HasPendingVersionUpdate();

        /// <summary>
        /// The user accepted the update.
        /// </summary>
        void ConfirmVersionUpdate();

        /// <summary>
        /// True when an update was handed to the installer and the client should exit.
        /// </summary>
        bool StartUpdating();

        void CheckPostUpgrade();
    }

    /// <summary>
    /// Downloads an offered update into the temporary folder. A package that VerifyInstaller
    /// accepts is offered as "ready"; the user's answer marks it pending so that StartUpdating
    /// hands it over at the next start. A package that fails is deleted and an error shown.
    /// </summary>
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        private readonly IActionCenterProvider _actionCenter;
        private readonly FileDownloader _fileDownloader;

        protected VersionUpdateLogic(ISettingsManager settingsManager, IActionCenterProvider actionCenter,
            string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            SettingsManager = settingsManager;
            _actionCenter = actionCenter;
            InstallerDownloadTempPath = installerDownloadTempPath;
            _fileDownloader = fileDownloader;
            _fileDownloader.OnDownloadCompleted += DownloadCompleted;
            _fileDownloader.OnDownloadErrored += e => Log.Error($"Client update download failed: {e.Message}");
        }

        protected ISettingsManager SettingsManager { get; }

        protected string InstallerDownloadTempPath { get; }

        public bool TriggerVersionUpdate(string url)
        {
            _fileDownloader.Download(url);
            return true;
        }

        public bool HasPendingVersionUpdate()
        {
            return SettingsManager.HasPendingVersionUpdate;
        }

        public void ConfirmVersionUpdate()
        {
            SettingsManager.HasPendingVersionUpdate = true;
            _actionCenter.HasPendingVersionUpdate = true;
        }

        public virtual bool StartUpdating()
        {
            return false;
        }

        public void CheckPostUpgrade()
        {
        }

        protected void ShowError(ErrorMessage message)
        {
            _actionCenter.RequestNewInput(message);
        }

        protected abstract bool VerifyInstaller(string filePath);

        private void DownloadCompleted(string filePath)
        {
            if (!VerifyInstaller(filePath))
            {
                Log.Error($"Client update {filePath} failed verification and is deleted");
                File.Delete(filePath);
                ShowError(new ErrorMessage(DisplayMessages.ClientUpdateVerificationError));
                return;
            }
            var action = new NewClientUpdateAction {UpdateState = "ready", UpdateLink = filePath};
            action.OnAnswer += ConfirmVersionUpdate;
            _actionCenter.RequestNewInput(action);
        }
    }

    /// <summary>
    /// Never updates (proxy and service modes).
    /// </summary>
    public class NullVersionUpdateLogic : IVersionUpdateLogic
    {
        public bool TriggerVersionUpdate(string url) => false;

        public bool HasPendingVersionUpdate() => false;

        public void ConfirmVersionUpdate()
        {
        }

        public bool StartUpdating() => false;

        public void CheckPostUpgrade()
        {
        }
    }
}
