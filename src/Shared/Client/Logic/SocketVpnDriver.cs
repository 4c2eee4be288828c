using System;
using System.Collections.Generic;
using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Interfaces;
using Shared.Service;
using Shared.Service.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Sends the routes to the driver daemon over a connection that stays open while routes are
    /// set, and reads back the routes applied. A failed exchange drops the connection; the next
    /// call opens a new one.
    /// </summary>
    internal class SocketVpnDriver : IVpnDriver, IDisposable
    {
        private readonly ITextCommunicationFactory _factory;
        private readonly object _lock = new object();
        private ITextMessageCommunication _connection;

        public SocketVpnDriver(ITextCommunicationFactory factory)
        {
            _factory = factory;
        }

        public IList<string> SetRoutes(IList<string> routes)
        {
            lock (_lock)
            {
                try
                {
                    _connection = _connection ?? _factory.Create();
                    _connection.Send(Serializer.Serialize(new RoutesMessage {Routes = routes}));
                    var answer = _connection.Receive() ?? throw new IOException("The driver closed the connection");
                    return Serializer.Deserialize<RoutesMessage>(answer).Routes ?? new List<string>();
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _connection?.Dispose();
                _connection = null;
            }
        }
    }
}
