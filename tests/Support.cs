using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Controller;
using Mono.Unix.Native;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Service;
using Stratus.LinuxClient.Shared;
using Tunnel;
using Xunit;
using Program = Stratus.LinuxClient.Program;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The run's own HOME and XDG folders, set for .NET and for native code (the keyring library
    /// reads getenv) before any client code reads them.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// One folder per run, from a new Guid, so runs never share settings, keyrings or
        /// controller files.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "evsatix-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string[] XdgFolders = {"config", "data", "cache"};

        /// <summary>
        /// Runs when the module loads, before any test or client code reads HOME or the XDG
        /// variables.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            foreach (var folder in XdgFolders)
            {
                Set($"XDG_{folder.ToUpperInvariant()}_HOME", Path.Combine(Root, folder));
            }
            Set("NETWORKSETUP_STATE", Path.Combine(Root, "networksetup.json"));
            NewHome();
        }

        /// <summary>
        /// A new HOME, and empty Linux settings and keyring.
        /// </summary>
        public static string NewHome()
        {
            var home = Path.Combine(Root, "home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Set("HOME", home);
            // The XDG folders sit under Root and are shared by every HOME. Deleting them, without
            // recreating them, is what starts settings and keyring empty.
            foreach (var folder in XdgFolders.Select(f => Path.Combine(Root, f)).Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
            return home;
        }

        private static void Set(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value);
            // overwrite 1 replaces a value set earlier, so each NewHome also takes effect for
            // native code.
            setenv(name, value, 1);
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public static void Until(Func<bool> condition, string what, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the deadline, so it runs at least once, then again
            // every 50 ms.
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException($"Waited {seconds} s for {what}");
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// LongRunning asks for a dedicated thread, so a service that blocks for the whole test
        /// does not hold a pool thread.
        /// </summary>
        public static Task<int> InBackground(Func<int> run) => Task.Factory.StartNew(run, TaskCreationOptions.LongRunning);

        public static string Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) {RedirectStandardOutput = true}))
            {
                // Reading the output to the end before WaitForExit keeps a full pipe from blocking
                // both processes.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// A file OpenPGP-signed with the install.sh signing key, or with a key of its own when
        /// otherSigner is set.
        /// </summary>
        public static void SignedPackage(string path, bool otherSigner = false)
        {
            var payload = path + ".payload";
            // A Guid in the payload makes every package distinct.
            File.WriteAllText(payload, "package " + Guid.NewGuid());
            var gnupgHome = "/opt/evsatix/gnupg";
            if (otherSigner)
            {
                gnupgHome = Directory.CreateTempSubdirectory("gpg").FullName;
                // A throwaway home with an ed25519 key that has no passphrase and never expires.
                // The signature is valid but not from the install.sh key.
                Run("gpg", $"--homedir {gnupgHome} --batch --quiet --passphrase \"\" --quick-gen-key \"Someone Else\" ed25519 sign never");
            }
            // --sign puts the payload inside the signed message, so the payload file can be
            // deleted afterwards; --yes overwrites an earlier package.
            Run("gpg", $"--homedir {gnupgHome} --batch --yes --quiet -o \"{path}\" --sign \"{payload}\"");
            // Stops the agent gpg started for this home so it does not outlast the call.
            Run("gpgconf", $"--homedir {gnupgHome} --kill gpg-agent");
            File.Delete(payload);
        }
    }

    /// <summary>
    /// The controller stand-in on free ports, with a user alice (password secret, route
    /// intranet.example), a certificate user and one script.
    /// </summary>
    internal sealed class TestController : IDisposable
    {
        /// <summary>
        /// Port 0 for both listeners lets the system pick free ports; the ports in use are read
        /// back from Server.
        /// </summary>
        private readonly JsonObject _config = JsonNode.Parse(@"{
            ""port"": 0, ""updatePort"": 0, ""certificatePath"": ""controller.pem"", ""updatesFolder"": ""updates"",
            ""users"": [
                {""username"": ""alice"", ""password"": ""secret"", ""displayName"": ""Alice Example"", ""routes"": [""intranet.example""]},
                {""username"": ""robot"", ""certificateSubject"": ""evsatix-service"", ""routes"": [""build.example""]}],
            ""scripts"": [{""name"": ""probe.sh"", ""content"": ""#!/bin/sh\necho scripted\n""}]}").AsObject();

        public TestController()
        {
            Folder = Path.Combine(TestEnvironment.Root, "controller-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "updates"));
            // controller.json must exist before Start, which reads it from the folder.
            Edit(config => { });
            Server = ControllerServer.Start(Path.Combine(Folder, "controller.json"));
        }

        public string Folder { get; }
        public ControllerServer Server { get; }
        public string Address => $"127.0.0.1:{Server.Port}";
        /// <summary>
        /// The certificate's DER bytes as base64.
        /// </summary>
        public string CertificateBase64 => Convert.ToBase64String(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificateFromFile(Server.CertificatePath).RawData);

        public void Edit(Action<JsonObject> edit)
        {
            // Every edit changes the one kept config and rewrites the whole file, so earlier edits
            // stay in place.
            edit(_config);
            File.WriteAllText(Path.Combine(Folder, "controller.json"), _config.ToJsonString());
        }

        /// <summary>
        /// Offers version 9.9.9 as an update file signed with the install.sh key, or another.
        /// </summary>
        public string OfferUpdate(string fileName, bool otherSigner = false)
        {
            var path = Path.Combine(Folder, "updates", fileName);
            TestEnvironment.SignedPackage(path, otherSigner);
            var url = $"http://127.0.0.1:{Server.UpdatePort}/updates/{fileName}";
            // Replaces any update offered earlier.
            Edit(config => config["clientUpdate"] = new JsonObject {["version"] = "9.9.9", ["url"] = url});
            return url;
        }

        public List<JsonNode> ClaimsOf(string user) => Server.ReceivedClaims.Where(c => c.User == user).Select(c => c.Claims).ToList();

        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// The Linux service as `LinuxClient --service` runs it, with a tunnel device to look at.
    /// </summary>
    internal sealed class TestDriver : IDisposable
    {
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly Task<int> _service;

        public TestDriver(string adminFile = "/nonexistent/admin.conf")
        {
            // Tunnel is set by its initializer before this body runs, so the lambda sees the
            // device.
            _service = TestEnvironment.InBackground(() => Program.RunService(new SettingsManager(), adminFile, Tunnel, _stop));
            // The service counts as ready only when both the lock file and the driver socket
            // exist.
            TestEnvironment.Until(() => File.Exists("/var/run/evsatix/evsatix.lock") && File.Exists(Program.DriverSocketPath), "the driver socket");
        }

        public TunnelDevice Tunnel { get; } = new TunnelDevice();

        public int Stop()
        {
            _stop.Set();
            // Waits up to 15 s for the service to end and returns its exit code.
            Assert.True(_service.Wait(15000), "the service stops");
            return _service.Result;
        }

        public void Dispose()
        {
            // After Stop the task is complete, so Dispose does not stop a second time.
            if (!_service.IsCompleted)
            {
                Stop();
            }
        }
    }

    /// <summary>
    /// A UI: it reads the client's messages on a thread and answers them.
    /// </summary>
    internal sealed class UiClient : IDisposable
    {
        private readonly ITextMessageCommunication _connection;
        private readonly BlockingCollection<JObject> _received = new BlockingCollection<JObject>();

        private UiClient(ITextMessageCommunication connection)
        {
            _connection = connection;
            new Thread(() =>
            {
                string line;
                while ((line = _connection.Receive()) != null)
                {
                    _received.Add(JObject.Parse(line));
                }
                // Receive returning null means the connection closed. Completing _received lets
                // WaitFor stop early instead of waiting out its time.
                _received.CompleteAdding();
            }) {IsBackground = true}.Start();
        }

        public static UiClient Unix()
        {
            ITextMessageCommunication connection = null;
            TestEnvironment.Until(() =>
            {
                try
                {
                    // The socket name carries the user id; connecting is retried until the service
                    // listens.
                    connection = new UnixSocketClientFactory($"/tmp/evsatix.service.{Syscall.getuid()}.sock", 5).Create();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }, "the UI socket");
            return new UiClient(connection);
        }

        public static UiClient WebSocket(int port = 29000)
        {
            ClientWebSocket socket = null;
            TestEnvironment.Until(() =>
            {
                // A fresh ClientWebSocket for each try, since one that failed to connect cannot
                // connect again.
                socket = new ClientWebSocket();
                try
                {
                    // Wait wraps a failed connect in AggregateException, the only exception
                    // treated as not ready yet.
                    socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait();
                    return true;
                }
                catch (AggregateException)
                {
                    return false;
                }
            }, "the UI WebSocket");
            return new UiClient(new WebSocketCommunication(socket));
        }

        public List<JObject> Seen { get; } = new List<JObject>();

        public JObject WaitFor(string type, string name = null, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The remaining time is recomputed on each pass and never goes below zero. TryTake is
            // false on timeout or once the reader has completed.
            while (_received.TryTake(out var message, TimeSpan.FromMilliseconds(Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds))))
            {
                // Skipped messages go to Seen and leave the queue, so a later WaitFor cannot find
                // them.
                Seen.Add(message);
                if ((string) message["type"] == type && (name == null || (string) message["name"] == name))
                {
                    return message;
                }
            }
            throw new TimeoutException($"No {type} {name}; seen: {string.Join("\n", Seen.Select(m => m.ToString(Formatting.None)))}");
        }

        public JObject Action(string name) => WaitFor("action", name);

        /// <summary>
        /// Gives the controller's address, alice's credentials and trust, as a new client asks.
        /// </summary>
        public void SignIn(TestController controller)
        {
            // Answered in the order a new client asks; each Action skips whatever comes between.
            Answer(Action("ControllerUrlRequest"), new {controllerUrl = controller.Address});
            Answer(Action("CredentialsRequest"), new {username = "alice", password = "secret"});
            // Trust needs no data, so the answer is an empty object.
            Answer(Action("TrustCertificateRequest"), new { });
            // Sign-in is done once the status action arrives.
            Action("SignedInStatusAction");
        }

        public void Answer(JObject action, object data) => Send(new {type = "answer", id = (int) action["id"], data});

        public void Send(object message) => _connection.Send(JsonConvert.SerializeObject(message));

        public void Dispose() => _connection.Dispose();
    }
}
