/*
 * Listens on a Unix domain socket path for local UI apps and hands each accepted connection to a
 * LiveAppHandler as a text message channel. The constructor creates the listener, sets the socket
 * file's permissions and starts listening. Start then runs the accept loop on a long-lived
 * background thread until Dispose clears the running flag. With quitOnConnectionLost set, the loop
 * ends after the first accepted connection.
 */
using System.Net.Sockets;
using System;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Openssl;
using Shared.Utility.Thread;
using Mono.Unix;
using Mono.Unix.Native;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Stream;

namespace Stratus.OsxClient.Shared
{
    public class UnixSocketServiceListener : global::Shared.Client.Service.IServiceListener
    {
        private readonly UnixListener _listener;
        private readonly LiveAppHandler _liveAppHandler;
        private readonly bool _quitOnConnectionLost;
        private bool _running;

        public UnixSocketServiceListener(IActionCenterConsumer actionCenter, string path, bool quitOnConnectionLost)
        {
			_quitOnConnectionLost = quitOnConnectionLost;
            _liveAppHandler = new LiveAppHandler(actionCenter, quitOnConnectionLost, false);
            _listener = new UnixListener(path);

            // Mode 0660 gives read and write to the owning user and group only. It is applied
            // before the listener starts.
            Syscall.chmod(path,
                FilePermissions.S_IRUSR | FilePermissions.S_IWUSR | FilePermissions.S_IRGRP | FilePermissions.S_IWGRP);
            _listener.Start();
        }

        public void Dispose(bool killConnections)
        {
            // Clearing the flag before disposing the listener lets the accept loop treat the
            // resulting AcceptSocket exception as shutdown rather than as a fatal error.
            _running = false;
            _listener.Dispose();
            _liveAppHandler.Dispose(killConnections);
        }

        public void Dispose()
        {
            // The parameterless form also closes existing connections.
            Dispose(true);
        }

        public void Start()
        {
            _running = true;
            LongThread.Run(() =>
            {
                try
                {
                    while (_running)
                    {
                        var acceptedSocket = _listener.AcceptSocket();
                        Listener_OnConnectionOpen(new SocketCommunication(acceptedSocket, "Service Listener"));
                        if (_quitOnConnectionLost)
                        {
                            _running = false;
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions after Dispose are swallowed. While the loop is still running,
                    // they are logged as fatal and rethrown on the listener thread.
                    if (_running)
                    {
                        Log.Fatal($"Exception on accepting UI socket: {ex.Message}");
                        throw ex;
                    }
                }               
            }, "UI Unix Socket Listener");
        }

        private void Listener_OnConnectionOpen(ICommunication socketCommunication)
        {
            var communication = new TextLineStreamToMessageCommunication(socketCommunication);
            var liveApp = _liveAppHandler.CreateLiveApp(communication);
            // A null live app means the handler did not take the connection, so the socket is
            // closed here.
            if (liveApp == null)
            {
                socketCommunication.Dispose();
            }
        }
    }
}
