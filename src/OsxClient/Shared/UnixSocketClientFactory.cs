/*
 * Opens a fresh client connection to a Unix domain socket on each Create call and wraps it as a
 * line-based text message channel. The connect timeout, given in seconds, also sets the send
 * timeout in milliseconds, so 5 becomes 5000 ms. If connecting fails, the socket is disposed and
 * the original exception is rethrown with its stack. The caller therefore gets either a connected
 * channel or an exception.
 */
using System.Net.Sockets;
using Mono.Unix;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Openssl;
using Shared.Service.Interfaces;

namespace Stratus.OsxClient.Shared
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
            var serviceEndPoint = new UnixEndPoint(_socketPath);

            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
            {
                SendTimeout = _connectTimeout * 1000
            };
            // Both socket buffers are requested at 256 × 1024 = 262144 bytes.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 256 * 1024);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 256 * 1024);
            
            try
            {
                var communication = new SocketCommunication(socket, _connectTimeout, $"{_socketPath} connection");
                communication.Connect(serviceEndPoint);
                return new TextLineStreamToMessageCommunication(communication);
            }
            catch (System.Exception)
            {
                socket.Dispose();
                throw;
            }
        }
    }
}
