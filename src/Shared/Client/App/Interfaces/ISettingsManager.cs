using System;

namespace Shared.Client.App.Interfaces
{
    public interface ISettingsManager
    {
        Uri ControllerUrl { get; set; }

        TimeoutSettings TimeoutSettings { get; }

        string DisplayName { get; set; }

        string PreferredAuthenticationCertificateName { get; }

        /// <summary>
        /// Ends with a directory separator.
        /// </summary>
        string ScriptsPath { get; }

        bool HasPendingVersionUpdate { get; set; }
    }

    /// <summary>
    /// A settings source that is read from a file which may change while the client runs.
    /// </summary>
    public interface IConfiguratorManager
    {
        void ReloadConfiguration();
    }
}
