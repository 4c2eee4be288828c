using Shared.Client.App.Configuration;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Interfaces;
using Shared.Proxy;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Every ClientLogic it creates shares the same driver, action center and update logic.
    /// </summary>
    public class LogicFactory
    {
        private readonly AppConfiguration _configuration;
        private readonly IVpnDriver _driver;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ClientType _clientType;
        private readonly bool _isService;

        /// <param name="driver">connections to the driver daemon, which is sent the routes</param>
        public LogicFactory(AppConfiguration configuration, ITextCommunicationFactory driver, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic, ClientType clientType, bool isService)
            : this(configuration, new SocketVpnDriver(driver), actionCenter, versionUpdateLogic, clientType, isService)
        {
        }

        private LogicFactory(AppConfiguration configuration, IVpnDriver driver, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic, ClientType clientType, bool isService)
        {
            _configuration = configuration;
            _driver = driver;
            ActionCenter = actionCenter;
            _versionUpdateLogic = versionUpdateLogic;
            _clientType = clientType;
            _isService = isService;
        }

        /// <summary>
        /// Routes go to the local proxy instead of a driver daemon.
        /// </summary>
        public static LogicFactory Proxy(AppConfiguration configuration, ProxyVpnDriver driver, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic)
        {
            // Proxy mode always runs as a Background client and never as a service.
            return new LogicFactory(configuration, driver, actionCenter, versionUpdateLogic, ClientType.Background, false);
        }

        public ActionCenter ActionCenter { get; }

        public ClientLogic Create()
        {
            // Each call builds a new ClientLogic; nothing here keeps or disposes earlier ones.
            return new ClientLogic(_configuration, _driver, ActionCenter, _versionUpdateLogic, _clientType, _isService);
        }
    }
}
