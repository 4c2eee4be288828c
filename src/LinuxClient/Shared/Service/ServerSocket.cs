/*
 * Runs a Unix-domain stream socket server at a fixed path and passes each accepted connection,
 * wrapped as a SocketCommunication, to OnConnectionOpen subscribers. The constructor opens a lock
 * file that stays open until Dispose. Start removes a stale socket file, binds, opens the file to
 * all users and begins an asynchronous accept loop that re-arms after each connection. The factory
 * disposes the server when Start throws, so the lock and socket files are cleaned up.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Mono.Unix;
using Mono.Unix.Native;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Openssl;
using Shared.Service.Interfaces;

namespace Stratus.LinuxClient.Shared.Service
{
    public class ServerSocket : ICommunicationServer
    {
        private readonly string _lockfile = "/var/run/evsatix/evsatix.lock";
        private readonly string _unixFile = "/var/run/evsatix/evsatix.sock";
        private readonly Stream _locker;
        private Socket _listenSocket;
        public event ConnectionOpenDelegate OnConnectionOpen;

        public ServerSocket()
        {
            try
            {
                // OpenWrite creates the lock file if needed. It throws when /var/run/evsatix is
                // missing or not writable, and the constructor logs and rethrows that.
                _locker = File.OpenWrite(_lockfile);
            }
            catch
            {
                Log.Fatal("Unable to create lock file");
                throw;
            }
        }
 
        public void Start()
        {
            UnixEndPoint ep = new UnixEndPoint(_unixFile);
            // A socket file left by an earlier run would make Bind fail with address already in
            // use.
            if (File.Exists(_unixFile))
                File.Delete(_unixFile);
            _listenSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            _listenSocket.Bind(ep);
            // Every local user's client connects to this one driver, and connecting needs write access.
            Syscall.chmod(_unixFile, FilePermissions.DEFFILEMODE);
 
            // Up to 100 pending connections can queue before being accepted.
            _listenSocket.Listen(100);

            _listenSocket.BeginAccept(OnNewConnection, _listenSocket);
        }
        
        private void OnNewConnection(IAsyncResult ar)
        {
            Socket accepted;
            try
            {
                accepted = ((Socket) ar.AsyncState).EndAccept(ar);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // Dispose closed the listening socket: no more connections.
                return;
            }
            var socketCommunication = new SocketCommunication(accepted, "Server connection");
            // The handler runs on the accept callback thread before the next BeginAccept, so a
            // slow handler delays accepting later clients.
            OnConnectionOpen?.Invoke(socketCommunication);
            _listenSocket.BeginAccept(OnNewConnection, _listenSocket);
        }

        public void Dispose()
        {
            _listenSocket?.Close();
            //The socket does not delete the file when it is closed,
            //it's needed to do it manually
            if (File.Exists(_unixFile))
                File.Delete(_unixFile);
            
            _locker.Close();
            // The lock file is deleted only after its stream is closed.
            File.Delete(_lockfile);
        }
    }

    public class ServerSocketCommunicationFactory : IServiceServerCommunicationFactory
    {
        public ICommunicationServer Create(bool start = true)
        {
            var socket = new ServerSocket();
            try
            {
                socket.Start();
            }
            catch
            {
                // Dispose closes whatever Start opened and deletes the socket and lock files
                // before the original exception is rethrown.
                socket.Dispose();
                throw;
            }
            return socket;
        }
    }
}
