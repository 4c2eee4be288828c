/*
 * Listens on a Unix socket path for UI connections and turns each one into a live app through
 * LiveAppHandler, wrapping the raw stream as line-based message communication. The constructor
 * binds, limits the socket file to owner and group read/write, and starts listening. Start then
 * runs a blocking accept loop on a long-running thread until Dispose clears the running flag. When
 * quitOnConnectionLost is set, the loop accepts one connection and exits.
 */
using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Openssl;
using Shared.Utility.Thread;
using Mono.Unix;
using Mono.Unix.Native;

namespace Stratus.LinuxClient.Shared
{
    public class UnixSocketServiceListener : IServiceListener
    {
        private readonly UnixListener _listener;
        private readonly LiveAppHandler _liveAppHandler;
        private readonly bool _quitOnConnectionLost;
        private bool _running;

        public UnixSocketServiceListener(IActionCenterConsumer actionCenter, string path, bool quitOnConnectionLost)
        {
            _quitOnConnectionLost = quitOnConnectionLost;
            // quitOnConnectionLost is passed to the handler as well, so the handler and the accept
            // loop follow the same mode.
            _liveAppHandler = new LiveAppHandler(actionCenter, quitOnConnectionLost, false);
            _listener = new UnixListener(path);
            // Mode 0660 means only the file's owner and group can connect, because connecting
            // needs write access to the socket file.
            Syscall.chmod(path, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IRGRP | FilePermissions.S_IWGRP);
            _listener.Start();
        }

        public void Dispose(bool killConnections)
        {
            // The flag is cleared before the listener is disposed, so the exception that then
            // breaks AcceptSocket is treated as shutdown and is not logged or rethrown.
            _running = false;
            _listener.Dispose();
            _liveAppHandler.Dispose(killConnections);
        }

        /// <summary>
        /// Disposing without an argument also kills the connections that are already open.
        /// </summary>
        public void Dispose() => Dispose(true);

        public void Start()
        {
            _running = true;
            LongThread.Run(() =>
            {
                try
                {
                    while (_running)
                    {
                        var socket = _listener.AcceptSocket();
                        // The connection is handled on the accept thread itself, so the next
                        // AcceptSocket waits until the live app is created.
                        Listener_OnConnectionOpen(new SocketCommunication(socket, "Service Listener"));
                        if (_quitOnConnectionLost)
                        {
                            _running = false;
                            return;
                        }
                    }
                }
                catch(Exception e)
                {
                    // An exception while still running is fatal and leaves the loop. After Dispose
                    // it is dropped silently.
                    if (_running)
                    {
                        Log.Fatal($"Exception on accepting UI socket: {e.Message}");
                        throw e;
                    }
                }
            }, "UI Unix Socket Listener");
        }
        
        private void Listener_OnConnectionOpen(ICommunication socketCommunication)
        {
            var communication = new TextLineStreamToMessageCommunication(socketCommunication);
            var liveApp = _liveAppHandler.CreateLiveApp(communication);
            // When the handler refuses the connection, the socket is closed at once.
            if (liveApp == null)
            {
                socketCommunication.Dispose();
            }
        }
    }
    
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

        /// <summary>
        /// Each call builds a new listener, which binds the same path again.
        /// </summary>
        public IServiceListener CreateServiceListener() =>
            new UnixSocketServiceListener(_actionCenter, _path, _quitOnConnectionLost);
    }
}
