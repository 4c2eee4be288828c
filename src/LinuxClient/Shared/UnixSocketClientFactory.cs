/*
 * Opens a new stream connection to a Unix domain socket on each Create call and wraps it for
 * line-based text messages. Timeout and socket path are fixed at construction and reused for every
 * connection.
 */
using System;
using System.Net.Sockets;
using Mono.Unix;
using Shared.Openssl;
using Shared.Service.Interfaces;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;

namespace Stratus.LinuxClient.Shared
{
    public class UnixSocketClientFactory : ITextCommunicationFactory
    {
        private readonly string _socketPath;
        private readonly int _connectTimeout;

        public UnixSocketClientFactory(string socketPath, int connectTimeout)
        {
            _socketPath = socketPath;
            _connectTimeout = connectTimeout;
        }

        public ITextMessageCommunication Create()
        {
            var endpoint = new UnixEndPoint(_socketPath);
            var rawsocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            // The timeout is given in seconds and the socket option takes milliseconds, so 5
            // becomes 5000.
            rawsocket.SendTimeout = _connectTimeout * 1000;
            // Send and receive buffers are both set to 256 * 1024 = 262144 bytes before
            // connecting.
            rawsocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 256 * 1024);
            rawsocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 256 * 1024);

            try
            {

                var client = new SocketCommunication(rawsocket, _connectTimeout, _socketPath + " connection");
                client.Connect(endpoint);
                // On success the raw socket belongs to the returned wrapper.
                return new TextLineStreamToMessageCommunication(client);
            }
            catch (Exception)
            {
                // Any failure while wrapping or connecting disposes the raw socket, and a bare
                // throw passes the original exception on unchanged.
                rawsocket.Dispose();
                throw;
            }
        }
    }
}
