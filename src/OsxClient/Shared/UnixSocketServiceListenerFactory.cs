/*
 * Produces UnixSocketServiceListener instances for one fixed socket path, with the stored quit
 * flag and action center. Each call constructs a new listener that begins listening in its
 * constructor; accepting connections still requires calling its Start method.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;

namespace Stratus.OsxClient.Shared
{
    public class UnixSocketServiceListenerFactory : IServiceListenerFactory
    {
        private readonly string _path;
        private readonly bool _quitOnConnectionLost;
        private readonly ActionCenter _actionCenter;

        public UnixSocketServiceListenerFactory(string path, bool quitOnConnectionLost, ActionCenter actionCenter)
        {
            _path = path;
            _quitOnConnectionLost = quitOnConnectionLost;
            _actionCenter = actionCenter;
        }

        public IServiceListener CreateServiceListener()
        {
            return new UnixSocketServiceListener(_actionCenter, _path, _quitOnConnectionLost);
        }
    }
}
