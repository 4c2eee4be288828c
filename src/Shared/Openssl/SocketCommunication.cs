using System;
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;

namespace Shared.Openssl
{
    /// <summary>
    /// ICommunication over a connected stream socket. A read on a closed or disposed socket
    /// gives 0.
    /// </summary>
    public class SocketCommunication : ICommunication
    {
        private readonly Socket _socket;
        private readonly int _connectTimeoutSeconds;

        /// <summary>
        /// A timeout of 0 means Connect waits without limit.
        /// </summary>
        public SocketCommunication(Socket socket, string name) : this(socket, 0, name)
        {
        }

        public SocketCommunication(Socket socket, int connectTimeoutSeconds, string name)
        {
            _socket = socket;
            _connectTimeoutSeconds = connectTimeoutSeconds;
            Name = name;
        }

        public string Name { get; }

        public void Connect(EndPoint endPoint)
        {
            var connecting = _socket.ConnectAsync(endPoint);
            // A value of 0 or below gives no limit.
            var timeout = _connectTimeoutSeconds > 0 ? TimeSpan.FromSeconds(_connectTimeoutSeconds) : System.Threading.Timeout.InfiniteTimeSpan;
            try
            {
                if (!connecting.Wait(timeout))
                {
                    throw new TimeoutException($"{Name}: no connection within {_connectTimeoutSeconds} s");
                }
            }
            catch (AggregateException e) when (e.InnerException != null)
            {
                // The task's exception is unwrapped so callers get the socket error itself, not an
                // AggregateException.
                throw e.InnerException;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                // Receive gives 0 when the peer closes. Errors and disposal give 0 too, so callers
                // cannot tell a failure from an orderly close.
                return _socket.Receive(buffer, offset, count, SocketFlags.None);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                return 0;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // Send may take fewer bytes than asked, so it is called until all are sent. A count of
            // 0 sends nothing.
            while (count > 0)
            {
                var sent = _socket.Send(buffer, offset, count, SocketFlags.None);
                offset += sent;
                count -= sent;
            }
        }

        public void Dispose()
        {
            try
            {
                // Shutdown comes before Dispose so the peer sees an orderly close.
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // not connected or already closed
            }
            _socket.Dispose();
        }
    }
}
