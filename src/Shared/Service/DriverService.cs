using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using Shared.Utility.Thread;

namespace Shared.Service
{
    /// <summary>
    /// The driver daemon: each client connection sends {"routes":[...]}; the device gets the routes
    /// of all connections and the client is answered with the routes applied. A closed connection
    /// withdraws its routes.
    /// </summary>
    public class DriverService : IDisposable
    {
        private readonly IVpnDevice _device;
        private readonly ICommunicationServer _server;
        /// <summary>
        /// Each connection's latest routes replace its earlier ones. The device gets the union.
        /// </summary>
        private readonly Dictionary<ITextMessageCommunication, IList<string>> _routes = new Dictionary<ITextMessageCommunication, IList<string>>();

        public DriverService(IServiceServerCommunicationFactory serverFactory, IVpnDevice device)
        {
            _device = device;
            _server = serverFactory.Create();
            _server.OnConnectionOpen += OnConnectionOpen;
        }

        private void OnConnectionOpen(ICommunication communication)
        {
            var connection = new TextLineStreamToMessageCommunication(communication);
            LongThread.Run(() => Serve(connection), "Driver connection");
        }

        private void Serve(ITextMessageCommunication connection)
        {
            try
            {
                string message;
                // A null from Receive ends the loop as a closed connection.
                while ((message = connection.Receive()) != null)
                {
                    // The text null, or a message without routes, counts as an empty list. That
                    // withdraws this connection's routes but keeps it registered.
                    var routes = Serializer.Deserialize<RoutesMessage>(message)?.Routes ?? new List<string>();
                    // The reply is what the device applied for all connections, not only this one.
                    connection.Send(Serializer.Serialize(new RoutesMessage {Routes = Apply(connection, routes)}));
                }
            }
            catch (Exception e)
            {
                Log.Error($"Driver connection failed: {e.Message}");
            }
            finally
            {
                // This runs in finally, so a failed connection also withdraws its routes before it
                // is disposed.
                Apply(connection, null);
                connection.Dispose();
            }
        }

        private IList<string> Apply(ITextMessageCommunication connection, IList<string> routes)
        {
            lock (_routes)
            {
                // Null means withdraw. A connection that never sent routes leaves the device
                // untouched and gets an empty list.
                if (routes == null && !_routes.Remove(connection))
                {
                    return new List<string>();
                }
                if (routes != null)
                {
                    _routes[connection] = routes;
                }
                // If A sends [x,y] and B sends [y,z], the device gets [x,y,z], and [y,z] once A
                // closes. Distinct compares case-sensitively.
                return _device.SetRoutes(_routes.Values.SelectMany(r => r).Distinct().ToList());
            }
        }

        public void Dispose()
        {
            // Only the server is disposed; the device keeps its routes.
            _server.Dispose();
        }
    }

    /// <summary>
    /// On the wire this is {"routes":[...]}, through the camelCase settings.
    /// </summary>
    internal class RoutesMessage
    {
        public IList<string> Routes { get; set; }
    }
}
