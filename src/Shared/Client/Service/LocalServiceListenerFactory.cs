using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.Service
{
    /// <summary>
    /// UIs connect over WebSocket to 127.0.0.1:port; each text frame is one message.
    /// </summary>
    public class LocalServiceListenerFactory : IServiceListenerFactory
    {
        private readonly int _port;
        private readonly bool _quitOnConnectionLost;
        private readonly ActionCenter _actionCenter;

        public LocalServiceListenerFactory(int port, bool quitOnConnectionLost, ActionCenter actionCenter)
        {
            _port = port;
            _quitOnConnectionLost = quitOnConnectionLost;
            _actionCenter = actionCenter;
        }

        public IServiceListener CreateServiceListener()
        {
            return new LocalServiceListener(_port, new LiveAppHandler(_actionCenter, _quitOnConnectionLost, false));
        }
    }

    internal class LocalServiceListener : IServiceListener
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly LiveAppHandler _liveAppHandler;

        public LocalServiceListener(int port, LiveAppHandler liveAppHandler)
        {
            _liveAppHandler = liveAppHandler;
            // Bound to the loopback address only. HttpListener requires a prefix to end with a
            // slash.
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            LongThread.Run(AcceptLoop, "UI WebSocket Listener");
        }

        private void AcceptLoop()
        {
            // Close in Dispose makes GetContext throw one of the caught exceptions, which ends
            // this loop as normal shutdown.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                // Plain HTTP requests get 400 and the loop goes on accepting.
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                try
                {
                    // The handshake runs on the accept thread, so a slow handshake delays the next
                    // connection. No subprotocol is negotiated.
                    var webSocket = context.AcceptWebSocketAsync(null).GetAwaiter().GetResult().WebSocket;
                    var communication = new WebSocketCommunication(webSocket);
                    // A null live app means the handler did not take the connection, so it is
                    // closed here because nothing else owns it.
                    if (_liveAppHandler.CreateLiveApp(communication) == null)
                    {
                        communication.Dispose();
                    }
                }
                catch (Exception e)
                {
                    // A failed handshake drops only that client; the listener keeps running.
                    Log.Warn($"WebSocket handshake failed: {e.Message}");
                }
            }
        }

        public void Dispose(bool killConnections)
        {
            // The listener is closed first so that no new UI connects while existing ones are
            // handled.
            _listener.Close();
            _liveAppHandler.Dispose(killConnections);
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }

    internal class WebSocketCommunication : ITextMessageCommunication
    {
        private readonly WebSocket _webSocket;
        /// <summary>
        /// A WebSocket allows only one send at a time; the lock serialises callers on different
        /// threads.
        /// </summary>
        private readonly object _sendLock = new object();

        public WebSocketCommunication(WebSocket webSocket)
        {
            _webSocket = webSocket;
        }

        public void Send(string message)
        {
            lock (_sendLock)
            {
                _webSocket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None)
                    .GetAwaiter().GetResult();
            }
        }

        public string Receive()
        {
            // A message larger than the buffer arrives over several reads and is joined until
            // EndOfMessage. Decoding only the whole message keeps UTF-8 characters split across
            // reads intact.
            var buffer = new byte[4096];
            using (var message = new MemoryStream())
            {
                try
                {
                    while (true)
                    {
                        var result = _webSocket.ReceiveAsync(buffer, CancellationToken.None).GetAwaiter().GetResult();
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Null means the connection is over, whether by a close frame or by
                            // one of the caught errors below.
                            return null;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            return Encoding.UTF8.GetString(message.ToArray());
                        }
                    }
                }
                catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException || e is IOException || e is OperationCanceledException)
                {
                    return null;
                }
            }
        }

        public void Dispose()
        {
            // Abort skips the close handshake; a receive in progress then fails and returns null.
            _webSocket.Abort();
            _webSocket.Dispose();
        }
    }
}
