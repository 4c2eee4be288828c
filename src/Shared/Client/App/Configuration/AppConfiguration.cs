using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration
{
    public class AppConfiguration
    {
        public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
        {
            SettingsManager = settingsManager;
            SecureStorage = secureStorage;
        }

        public ISettingsManager SettingsManager { get; }
        public ISecureStorage SecureStorage { get; }
        public ISystemInformationProvider SystemInformationProvider { get; set; }
        public DefaultOnDemandClaimProvider DemandClaimProvider { get; set; }
        public DeviceScriptHandler DeviceScriptHandler { get; set; }
        public FIDO2OverUSBCommunication FIDO2Communication { get; set; }
    }
}
