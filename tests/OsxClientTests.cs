using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommandLine.Text;
using Shared.Client;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;
using Shared.Proxy;
using Stratus.OsxClient.Application;
using Stratus.OsxClient.CommandLine;
using Stratus.OsxClient.Shared;
using Xunit;

namespace Tests
{
    public class OsxClientTests
    {
        /// <summary>
        /// The client executable is expected next to the test assembly.
        /// </summary>
        private static readonly string OsxClient = Path.Combine(AppContext.BaseDirectory, "OsxClient");

        [Theory]
        [InlineData("", "client", "")]
        [InlineData("client --websocket", "client websocket", "")]
        [InlineData("proxy", "proxy", "")]
        [InlineData("--help", "Error", "proxy")]
        [InlineData("--version", "VersionRequested", "")]
        [InlineData("bogus", "Error", "ERRORS(S):")]
        public void ParserRunsTheVerbOrWritesTheHelp(string arguments, string expected, string output)
        {
            var writer = new StringWriter();
            // Splitting with RemoveEmptyEntries makes "" mean no arguments at all.
            var parser = new MacOSParser<object>(arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries), writer,
                typeof(ClientOptions), typeof(ProxyOptions));
            // With no verb the first type, ClientOptions, is used.
            var result = parser.MapResultWithFirstIfNoVerb(
                (ClientOptions options) => options.Websocket ? "client websocket" : "client",
                (ProxyOptions options) => "proxy",
                errors => parser.Result.ToString());
            Assert.Equal(expected, result);
            Assert.Contains(output, writer.ToString());
            // Text is written exactly when the result is neither Success nor NoVerb, as for
            // --help, --version and an unknown verb.
            Assert.Equal(parser.Result != MacOSParsedResult.Success && parser.Result != MacOSParsedResult.NoVerb, writer.ToString().Length > 0);
        }

        [Fact]
        public void ImportKeychainStoresTheItemsAndOverwritesAnAccount()
        {
            TestEnvironment.NewHome();
            foreach (var password in new[] {"first", "second"})
            {
                // Braces are doubled inside the interpolated string so the JSON keeps single ones.
                var items = "[{\"account\": \"username\", \"value\": \"alice\",\n \"comment\": \"Evsatix SDP\", \"description\": \"Credentials\"},\n" +
                            $"  {{\"account\": \"password\", \"value\": \"{password}\", \"comment\": \"Evsatix SDP\", \"description\": \"Credentials\"}}]\n";
                var process = Process.Start(new ProcessStartInfo(OsxClient, "client --import-keychain") {RedirectStandardInput = true, RedirectStandardOutput = true});
                process.StandardInput.Write(items);
                process.StandardInput.Close();
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // keep the child from exiting.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            var credentials = new SecureStorage().FetchCredentials();
            Assert.Equal(("alice", "second"), (credentials.Username, credentials.Password));
            // Importing twice overwrites the password item instead of adding a second one.
            Assert.Single(new Keychain("EvsaTix SDP").FindKeys("password", "Evsatix SDP"));

            var storage = new SecureStorage();
            storage.StoreOnBoardingCookie("old.example", "old");
            storage.StoreOnBoardingCookie("new.example", "new");
            // Migrating the next CA certificate must leave both onboarding cookies as they were.
            storage.MigrateNextCaCertificate("controller", "old", "new");
            Assert.Equal(("old", "new"), (storage.FetchOnBoardingCookie("old.example"), storage.FetchOnBoardingCookie("new.example")));
            // Storing null removes the cookie.
            storage.StoreOnBoardingCookie("old.example", null);
            Assert.Null(storage.FetchOnBoardingCookie("old.example"));
            storage.Wipe();
            Assert.Null(storage.FetchCredentials().Password);
        }

        [Fact]
        public void SentenceBuilderInstalledAsTheLibrarysFactoryKeepsTheStockTexts()
        {
            // The factory is global to the parser library, so the stock texts must stay as the
            // tests elsewhere expect them.
            SentenceBuilder.Factory = () => new MacOSSentenceBuilder();
            var builder = SentenceBuilder.Create();
            Assert.Equal(("Required.", "Display this help screen."), (builder.RequiredWord(), builder.HelpCommandText(true)));
        }

        [Fact]
        public void ClientSignsInThroughTheUiAndLeavesWithIt()
        {
            TestEnvironment.NewHome();
            using (var controller = new TestController())
            using (var driver = new TestDriver())
            {
                var client = TestEnvironment.InBackground(() => new ClientApplication(new ClientOptions()).Run());
                using (var ui = UiClient.Unix())
                {
                    // The order is part of the test: controller URL, credentials, then the
                    // certificate trust question; the wrong password gives an error, after which
                    // credentials are asked again.
                    Assert.Equal("User", (string) ui.WaitFor("hello")["clientType"]);
                    ui.Answer(ui.Action("ControllerUrlRequest"), new {controllerUrl = controller.Address});
                    ui.Answer(ui.Action("CredentialsRequest"), new {username = "alice", password = "wrong"});
                    ui.Answer(ui.Action("TrustCertificateRequest"), new { });
                    ui.Action("ErrorMessage");
                    ui.Answer(ui.Action("CredentialsRequest"), new {username = "alice", password = "secret"});

                    Assert.Equal("intranet.example", (string) ui.Action("SignedInStatusAction")["data"]["Routes"]);
                    Assert.Equal(new[] {"intranet.example"}, driver.Tunnel.Routes);
                    var claims = controller.ClaimsOf("alice").Single();
                    Assert.Equal("osx", (string) claims["os"]["family"]);
                    Assert.NotEmpty(claims["processes"].AsArray());
                    Assert.Equal("Alice Example", new DefaultsManager().DisplayName);
                    Assert.NotNull(new SecureStorage().FetchOnBoardingCookie("127.0.0.1"));
                    // The cookie and the CA certificate are kept under the host alone, without the
                    // port.
                    Assert.Equal(controller.CertificateBase64, new SecureStorage().FetchCaCertificate("127.0.0.1"));

                    // Signing out asks for credentials again, withdraws the routes and forgets the
                    // stored username.
                    ui.Send(new {type = "shortcut", name = "signOut"});
                    ui.Action("CredentialsRequest");
                    Assert.Empty(driver.Tunnel.Routes);
                    Assert.Null(new SecureStorage().FetchCredentials().Username);
                }
                // The client must exit within 15 s once its UI has disconnected.
                Assert.True(client.Wait(15000), "the client exits with its UI");
                Assert.Equal(0, client.Result);
            }
        }

        [Fact]
        public void WebsocketClientServesOneUiAfterAnother()
        {
            TestEnvironment.NewHome();
            using (var process = Process.Start(new ProcessStartInfo(OsxClient, "client --websocket") {RedirectStandardOutput = true}))
            {
                process.BeginOutputReadLine();
                try
                {
                    using (var ui = UiClient.WebSocket())
                    {
                        ui.WaitFor("hello");
                        ui.Action("ControllerUrlRequest");
                    }
                    using (var ui = UiClient.WebSocket())
                    {
                        ui.WaitFor("hello");
                        Assert.Equal(1, (int) ui.Action("ControllerUrlRequest")["id"]);
                    }
                    // The websocket client stays up after a UI leaves, so the next UI is served.
                    Assert.False(process.HasExited);
                }
                finally
                {
                    // It never exits on its own, so it is killed in the finally block.
                    process.Kill();
                }
            }
        }

        [Fact]
        public void ConfirmedUpdateIsHandedOverAtTheNextStart()
        {
            TestEnvironment.NewHome();
            using (var controller = new TestController())
            using (new TestDriver())
            {
                // A fresh name per run, so a package left in the shared /tmp folder by an earlier
                // run cannot satisfy the check below.
                var package = $"client-{Guid.NewGuid():N}.pkg";
                controller.OfferUpdate(package);
                new DefaultsManager().ControllerUrl = new Uri("https://" + controller.Address);
                new SecureStorage().StoreCredentials(new Credentials("alice", "secret"));
                // Credentials and the controller's certificate are stored in advance, so the
                // client signs in without asking anything.
                new SecureStorage().StoreCaCertificate("127.0.0.1", controller.CertificateBase64);

                var client = TestEnvironment.InBackground(() => new ClientApplication(new ClientOptions()).Run());
                using (var ui = UiClient.Unix())
                {
                    var update = ui.Action("NewClientUpdateAction");
                    Assert.Equal("ready", (string) update["data"]["UpdateState"]);
                    ui.Answer(update, new { });
                    Assert.True((bool) ui.WaitFor("state")["pendingVersionUpdate"]);
                }
                Assert.Equal(0, client.Result);
                Assert.True(new DefaultsManager().HasPendingVersionUpdate);

                // With an update pending, the next start must return 99, leave the package in the
                // updates folder and clear the pending flag.
                Assert.Equal(99, new ClientApplication(new ClientOptions()).Run());
                Assert.True(File.Exists(Path.Combine("/tmp/.evsatixsdp-updates", package)));
                Assert.False(new DefaultsManager().HasPendingVersionUpdate);
            }
        }

        [Fact]
        public void UnsignedUpdateIsDeletedAndAVanishedOneLetsTheClientStart()
        {
            TestEnvironment.NewHome();
            using (var controller = new TestController())
            {
                var url = controller.OfferUpdate("other.pkg", otherSigner: true);
                var settings = new DefaultsManager();
                var ui = new ActionCenter(new BasicShortcutHandler(), ClientType.User);
                var logic = new MacVersionUpdateLogic(settings, ui, settings.InstallerDownloadTemporaryPath, settings.InstallerDownloadDestinationPath);

                logic.TriggerVersionUpdate(url);
                TestEnvironment.Until(() => ui.PendingActions.OfType<ErrorMessage>().Any(), "the error");
                // The unsigned download is deleted from the temporary folder.
                Assert.Empty(Directory.GetFiles(settings.InstallerDownloadTemporaryPath));

                // A pending update whose package was never kept: StartUpdating gives false and
                // clears the flag, so the client starts normally.
                settings.HasPendingVersionUpdate = true;
                Assert.False(logic.StartUpdating());
                Assert.False(settings.HasPendingVersionUpdate);
            }
        }

        [Fact]
        public void ProxyModeLetsOnlyRoutedHostsThroughTheLocalProxy()
        {
            var home = TestEnvironment.NewHome();
            var port = Serve();
            using (var controller = new TestController())
            {
                controller.Edit(config => config["users"][0]["routes"] = new JsonArray("127.0.0.1"));
                // An update is offered, yet proxy mode must not download it.
                controller.OfferUpdate("proxy.pkg");
                var client = TestEnvironment.InBackground(() => new ProxyApplication(new ProxyOptions()).Run());
                using (var ui = UiClient.Unix())
                {
                    Assert.Equal("Background", (string) ui.WaitFor("hello")["clientType"]);
                    ui.SignIn(controller);

                    Assert.Contains("Enabled: Yes", TestEnvironment.Run("networksetup", "-getautoproxyurl Wi-Fi"));
                    // The PAC file is served on 3198 and points at the proxy on 3128.
                    Assert.Contains("PROXY localhost:3128", Request(3198, "GET /proxy.pac HTTP/1.1\r\n\r\n"));
                    Assert.EndsWith("\r\n\r\nok", Request(3128, $"GET http://127.0.0.1:{port}/ HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
                    Assert.EndsWith("\r\n\r\nok", Request(3128, $"CONNECT 127.0.0.1:{port} HTTP/1.1\r\n\r\n", "GET / HTTP/1.1\r\n\r\n"));
                    Assert.StartsWith("HTTP/1.1 403", Request(3128, $"GET http://localhost:{port}/ HTTP/1.1\r\n\r\n"));
                }
                Assert.Equal(0, client.Result);
                Assert.Contains("Enabled: No", TestEnvironment.Run("networksetup", "-getautoproxyurl Ethernet"));
                Assert.False(Directory.Exists(Path.Combine(home, ".evsatixsdp", "updates")), "proxy mode downloads no update");
            }
        }

        [Fact]
        public void ProxyRefusesUnreachableRoutedHostsWith502AndKeepsServing()
        {
            var proxyPort = FreePort();
            var pacPort = FreePort();
            var autoConfig = new RecordingAutoConfig();
            // Backlog 0 plus three pending connects fill the queue, so a further connect to this
            // port gets no answer.
            var silent = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            silent.Listen(0);
            var silentPort = ((IPEndPoint) silent.LocalEndPoint).Port;
            var backlog = Enumerable.Range(0, 3).Select(_ => new TcpClient().ConnectAsync(IPAddress.Loopback, silentPort)).ToList();

            using (var device = new ProxyVpnDevice(autoConfig, "localhost", proxyPort, pacPort, 1))
            {
                // No PAC URL is set until routes arrive.
                Assert.Null(autoConfig.PacUrl);
                device.SetRoutes(new List<string> {"127.0.0.1", "Intranet.Example"});
                Assert.Equal($"http://localhost:{pacPort}/proxy.pac", autoConfig.PacUrl);
                // Host names are lower-cased in the PAC file: "Intranet.Example" becomes
                // "intranet.example".
                Assert.Contains("[\"127.0.0.1\",\"intranet.example\"]", device.PacFile());

                // A routed host that does not answer gives 502.
                Assert.StartsWith("HTTP/1.1 502", Request(proxyPort, $"GET http://127.0.0.1:{silentPort}/ HTTP/1.1\r\n\r\n"));
                // A port with nothing listening gives 502 for CONNECT too.
                Assert.StartsWith("HTTP/1.1 502", Request(proxyPort, $"CONNECT 127.0.0.1:{FreePort()} HTTP/1.1\r\n\r\n"));
                // A host that is not routed gives 403.
                Assert.StartsWith("HTTP/1.1 403", Request(proxyPort, "GET http://elsewhere.example/ HTTP/1.1\r\n\r\n"));
            }
            // Disposing the device disables the auto-configuration.
            Assert.True(autoConfig.Disabled);
            silent.Dispose();
        }

        private class RecordingAutoConfig : IProxyAutoConfig
        {
            public string PacUrl { get; private set; }
            public bool Disabled { get; private set; }
            public void Enable(string pacUrl) => PacUrl = pacUrl;
            public void Disable() => Disabled = true;
        }

        /// <summary>
        /// Gives a port that was free a moment ago; nothing listens on it afterwards.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A web server on 127.0.0.1 that answers "ok" to every request.
        /// </summary>
        private static int Serve()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var reader = new StreamReader(client.GetStream());
                        // The request head is read up to its blank line before answering.
                        while (!string.IsNullOrEmpty(reader.ReadLine()))
                        {
                        }
                        // Content-Length 2 and Connection: close end the response after "ok", so
                        // Request's ReadToEnd returns.
                        var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                        client.GetStream().Write(answer, 0, answer.Length);
                    }
                }
            });
            return ((IPEndPoint) listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Sends the request to 127.0.0.1:port; after a CONNECT's answer head, sends the tunnelled
        /// request. Gives all that came back until the connection closed.
        /// </summary>
        private static string Request(int port, string request, string tunnelled = null)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                // Ten seconds, so a proxy that never answers fails the test instead of hanging it.
                stream.ReadTimeout = 10000;
                stream.Write(Encoding.ASCII.GetBytes(request));
                var received = new StringBuilder();
                if (tunnelled != null)
                {
                    // Read one byte at a time so that nothing past the CONNECT answer's head is
                    // consumed before the tunnelled request is sent.
                    while (!received.ToString().EndsWith("\r\n\r\n"))
                    {
                        received.Append((char) stream.ReadByte());
                    }
                    stream.Write(Encoding.ASCII.GetBytes(tunnelled));
                }
                received.Append(new StreamReader(stream).ReadToEnd());
                return received.ToString();
            }
        }
    }
}
