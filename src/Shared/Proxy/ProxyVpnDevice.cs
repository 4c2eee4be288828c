using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Client.Logic.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Proxy
{
    /// <summary>
    /// Points the system at a proxy auto-config URL.
    /// </summary>
    public interface IProxyAutoConfig
    {
        void Enable(string pacUrl);

        void Disable();
    }

    /// <summary>
    /// The routes as a local HTTP proxy on host:proxyPort (CONNECT and absolute-URI requests)
    /// that lets through only the routed hosts (others get 403, an unreachable one 502), and a
    /// PAC file on host:pacPort that sends the routed hosts to it. The first routes switch the
    /// system's auto-config on; Dispose switches it off.
    /// </summary>
    public class ProxyVpnDevice : IVpnDevice, IDisposable
    {
        private readonly IProxyAutoConfig _autoConfig;
        private readonly string _host;
        private readonly int _proxyPort;
        private readonly int _pacPort;
        private readonly int _connectTimeoutSeconds;
        private readonly TcpListener _proxyListener;
        private readonly TcpListener _pacListener;
        /// <summary>
        /// Hosts match regardless of case, and the PAC file lower-cases both sides to agree with
        /// this.
        /// </summary>
        private HashSet<string> _routes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only the first non-empty routes switch the auto-config on. Empty routes later leave it
        /// on: the PAC file then sends everything DIRECT, and the proxy answers 403. Only Dispose
        /// switches it off.
        /// </summary>
        private bool _enabled;

        public ProxyVpnDevice(IProxyAutoConfig autoConfig, string host, int proxyPort, int pacPort, int connectTimeoutSeconds)
        {
            _autoConfig = autoConfig;
            _host = host;
            _proxyPort = proxyPort;
            _pacPort = pacPort;
            _connectTimeoutSeconds = connectTimeoutSeconds;
            // The first IPv4 address of host is used. First throws when the host has none.
            var address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            // Both listeners start here, so a port that is in use makes the constructor throw.
            _proxyListener = Listen(address, proxyPort, ServeProxy);
            _pacListener = Listen(address, pacPort, ServePac);
        }

        public IList<string> SetRoutes(IList<string> routes)
        {
            // The set is replaced, not changed in place, so connection threads never read a
            // half-built set. Routes are not merged with earlier ones.
            _routes = new HashSet<string>(routes, StringComparer.OrdinalIgnoreCase);
            if (routes.Count > 0 && !_enabled)
            {
                _enabled = true;
                _autoConfig.Enable($"http://{_host}:{_pacPort}/proxy.pac");
            }
            // Returns the input as given, duplicates and case included.
            return routes.ToList();
        }

        public string PacFile()
        {
            return "function FindProxyForURL(url, host) {\n" +
                   $"    var routed = {JsonConvert.SerializeObject(_routes.Select(route => route.ToLowerInvariant()))};\n" +
                   $"    if (routed.indexOf(host.toLowerCase()) >= 0) return \"PROXY {_host}:{_proxyPort}\";\n" +
                   "    return \"DIRECT\";\n}\n";
        }

        public void Dispose()
        {
            // Stopping makes the blocked accept throw, which ends the accept thread. Connections
            // already open run on.
            _proxyListener.Stop();
            _pacListener.Stop();
            if (_enabled)
            {
                _enabled = false;
                _autoConfig.Disable();
            }
        }

        /// <summary>
        /// Each accepted client gets its own thread and is disposed when serve returns or throws.
        /// </summary>
        private static TcpListener Listen(IPAddress address, int port, Action<TcpClient> serve)
        {
            var listener = new TcpListener(address, port);
            listener.Start();
            LongThread.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        LongThread.Run(() =>
                        {
                            using (client)
                            {
                                serve(client);
                            }
                        }, $"Proxy connection {port}");
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // stopped
                }
            }, $"Proxy listener {port}");
            return listener;
        }

        private void ServePac(TcpClient client)
        {
            var stream = client.GetStream();
            // The request is read and discarded, so any path returns the PAC file.
            ReadHead(stream);
            var body = Encoding.UTF8.GetBytes(PacFile());
            Respond(stream, "200 OK", "Content-Type: application/x-ns-proxy-autoconfig\r\n" +
                                      $"Content-Length: {body.Length}\r\nConnection: close\r\n");
            stream.Write(body, 0, body.Length);
        }

        private void ServeProxy(TcpClient client)
        {
            var stream = client.GetStream();
            var head = ReadHead(stream);
            // The first line is split on single spaces. Extra spaces give more than three parts
            // and a 400.
            var requestLine = head?.Split(new[] {"\r\n"}, 2, StringSplitOptions.None)[0].Split(' ');
            if (requestLine == null || requestLine.Length != 3)
            {
                Respond(stream, "400 Bad Request", "");
                return;
            }
            var method = requestLine[0];
            string host;
            int port;
            byte[] forward = null;
            if (method.Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
            {
                // Splits at the last colon: "Host.Test:8443" gives port 8443. A missing or
                // unreadable port gives 443.
                var separator = requestLine[1].LastIndexOf(':');
                host = separator > 0 ? requestLine[1].Substring(0, separator) : requestLine[1];
                port = separator > 0 && int.TryParse(requestLine[1].Substring(separator + 1), out var p) ? p : 443;
            }
            else if (Uri.TryCreate(requestLine[1], UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp)
            {
                host = uri.Host;
                port = uri.Port;
                forward = Encoding.ASCII.GetBytes($"{method} {uri.PathAndQuery} {requestLine[2]}" + head.Substring(head.IndexOf("\r\n", StringComparison.Ordinal)));
            }
            else
            {
                Respond(stream, "400 Bad Request", "");
                return;
            }

            // Only the host is checked; any port on a routed host is allowed.
            if (!_routes.Contains(host))
            {
                Log.Info($"Proxy refused {host}: not routed");
                Respond(stream, "403 Forbidden", "");
                return;
            }

            using (var upstream = new TcpClient())
            {
                try
                {
                    if (!upstream.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(_connectTimeoutSeconds)))
                    {
                        throw new TimeoutException($"no answer within {_connectTimeoutSeconds} s");
                    }
                }
                catch (Exception e)
                {
                    // GetBaseException unwraps the AggregateException from Wait.
                    Log.Warn($"Proxy could not reach {host}:{port}: {e.GetBaseException().Message}");
                    Respond(stream, "502 Bad Gateway", "");
                    return;
                }
                var upstreamStream = upstream.GetStream();
                if (forward == null)
                {
                    // A null header set sends a bare status line, since the connection then
                    // carries tunnelled bytes.
                    Respond(stream, "200 Connection established", null);
                }
                else
                {
                    upstreamStream.Write(forward, 0, forward.Length);
                }
                // Returns when either direction ends. Leaving the using closes upstream, and
                // Listen then closes the client, which stops the other copy.
                Task.WaitAny(stream.CopyToAsync(upstreamStream), upstreamStream.CopyToAsync(stream));
            }
        }

        /// <summary>
        /// The request head up to and including the blank line; null when the client closed first.
        /// </summary>
        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            // Bytes are read one at a time so nothing past the blank line is consumed. Each byte
            // becomes one char.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                var b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                head.Append((char) b);
            }
            return head.ToString();
        }

        private static void Respond(Stream stream, string status, string headers)
        {
            // Null sends no headers (tunnel), empty sends Content-Length 0 with Connection close,
            // and any other value must end each header with CRLF.
            var response = headers == null
                ? $"HTTP/1.1 {status}\r\n\r\n"
                : $"HTTP/1.1 {status}\r\n{(headers.Length > 0 ? headers : "Content-Length: 0\r\nConnection: close\r\n")}\r\n";
            var data = Encoding.ASCII.GetBytes(response);
            stream.Write(data, 0, data.Length);
        }
    }

    public class ProxyVpnDriver : IVpnDriver, IDisposable
    {
        private readonly ProxyVpnDevice _device;

        public ProxyVpnDriver(ProxyVpnDevice device)
        {
            _device = device;
        }

        public IList<string> SetRoutes(IList<string> routes)
        {
            return _device.SetRoutes(routes);
        }

        public void Dispose()
        {
            // Disposing the driver disposes the device, which switches the auto-config off.
            _device.Dispose();
        }
    }
}
