// Stand-in for the controller server that the clients sign in to, on 127.0.0.1 only.
// HTTPS with a self-signed certificate it makes once and writes as PEM to CertificatePath (the
// key beside it, as .pfx); users, their routes, the scripts and the offered client update come
// from a JSON file that is read again on every request; update files are served over plain HTTP
// on a second port from UpdatesFolder. Every set of claims it receives is printed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Controller
{
    public class ControllerConfig
    {
        public int Port { get; set; } = 8443;
        public int UpdatePort { get; set; } = 8080;
        public string CertificatePath { get; set; } = "controller.pem";
        public string UpdatesFolder { get; set; } = "updates";
        public List<ControllerUser> Users { get; set; } = new List<ControllerUser>();
        public List<ControllerScript> Scripts { get; set; } = new List<ControllerScript>();
        public ControllerUpdate ClientUpdate { get; set; }
    }

    public class ControllerUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string CertificateSubject { get; set; }
        public string DisplayName { get; set; }
        public List<string> Routes { get; set; } = new List<string>();
    }

    public class ControllerScript
    {
        public string Name { get; set; }
        public string Content { get; set; }
    }

    public class ControllerUpdate
    {
        public string Version { get; set; }
        public string Url { get; set; }
    }

    public class ControllerServer : IDisposable
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly string _configPath;
        private readonly ConcurrentDictionary<string, bool> _challenges = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();
        private WebApplication _app;

        private ControllerServer(string configPath)
        {
            _configPath = Path.GetFullPath(configPath);
        }

        public int Port { get; private set; }
        public int UpdatePort { get; private set; }
        public string CertificatePath { get; private set; }

        /// <summary>
        /// Every claims object received, with the user it came from.
        /// </summary>
        public ConcurrentQueue<(string User, JsonNode Claims)> ReceivedClaims { get; } = new ConcurrentQueue<(string, JsonNode)>();

        public static ControllerServer Start(string configPath)
        {
            var server = new ControllerServer(configPath);
            var config = server.Load();
            server.CertificatePath = server.Resolve(config.CertificatePath);
            var certificate = LoadOrCreateCertificate(server.CertificatePath);

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, config.Port, listen => listen.UseHttps(certificate));
                kestrel.Listen(IPAddress.Loopback, config.UpdatePort);
            });
            var app = builder.Build();
            app.MapGet("/challenge", (HttpContext context) => context.Request.IsHttps ? server.Challenge() : Results.NotFound());
            app.MapPost("/login", (HttpRequest request) => request.IsHttps ? server.Login(request) : Task.FromResult(Results.NotFound()));
            app.MapPost("/claims", (HttpRequest request) => request.IsHttps ? server.Claims(request) : Task.FromResult(Results.NotFound()));
            app.MapGet("/updates/{name}", (HttpContext context, string name) => context.Request.IsHttps ? Results.NotFound() : server.Update(name));
            app.StartAsync().GetAwaiter().GetResult();

            var ports = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses
                .Select(address => new Uri(address)).ToList();
            server.Port = ports.First(uri => uri.Scheme == "https").Port;
            server.UpdatePort = ports.First(uri => uri.Scheme == "http").Port;
            server._app = app;
            Console.WriteLine($"controller: https://127.0.0.1:{server.Port}/ (certificate {server.CertificatePath}), updates http://127.0.0.1:{server.UpdatePort}/updates/");
            return server;
        }

        public void WaitForShutdown()
        {
            _app.WaitForShutdown();
        }

        public void Dispose()
        {
            _app?.StopAsync().GetAwaiter().GetResult();
        }

        private ControllerConfig Load()
        {
            return JsonSerializer.Deserialize<ControllerConfig>(File.ReadAllText(_configPath), JsonOptions);
        }

        private string Resolve(string path)
        {
            return Path.Combine(Path.GetDirectoryName(_configPath), path);
        }

        private IResult Challenge()
        {
            var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            _challenges[challenge] = true;
            return Results.Json(new {challenge});
        }

        private async Task<IResult> Login(HttpRequest request)
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var config = Load();
            var user = body?["certificate"] != null ? CertificateUser(body, config) : PasswordUser(body, config);
            if (user == null)
            {
                Console.WriteLine("controller: sign-in refused");
                return Results.Unauthorized();
            }
            Record(user.Username, body["claims"]);
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            _sessions[token] = user.Username;
            var cookie = body["cookie"]?.GetValue<string>() ?? Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            return Results.Json(new
            {
                token, displayName = user.DisplayName ?? user.Username, routes = user.Routes, scripts = config.Scripts,
                clientUpdate = config.ClientUpdate, cookie
            });
        }

        private async Task<IResult> Claims(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header.Substring(7) : null;
            if (token == null || !_sessions.TryGetValue(token, out var username))
            {
                return Results.Unauthorized();
            }
            var body = await JsonNode.ParseAsync(request.Body);
            Record(username, body?["claims"]);
            var user = Load().Users.FirstOrDefault(u => u.Username == username);
            return Results.Json(new {routes = user?.Routes ?? new List<string>()});
        }

        private IResult Update(string name)
        {
            var path = Path.Combine(Resolve(Load().UpdatesFolder), Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        }

        private static ControllerUser PasswordUser(JsonNode body, ControllerConfig config)
        {
            var username = body?["username"]?.GetValue<string>();
            var password = body?["password"]?.GetValue<string>();
            return config.Users.FirstOrDefault(u => u.Username == username && u.Password != null && u.Password == password);
        }

        /// <summary>
        /// The challenge must be one this server issued, unused; the signature (SHA-512, RSA
        /// PKCS#1) must verify with the certificate's key; the certificate's subject names the user.
        /// </summary>
        private ControllerUser CertificateUser(JsonNode body, ControllerConfig config)
        {
            try
            {
                var challenge = body["challenge"]?.GetValue<string>() ?? "";
                if (!_challenges.TryRemove(challenge, out _))
                {
                    return null;
                }
                using (var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(body["certificate"].GetValue<string>())))
                using (var key = certificate.GetRSAPublicKey())
                {
                    var signature = Convert.FromBase64String(body["signature"]?.GetValue<string>() ?? "");
                    if (key == null || !key.VerifyData(Convert.FromBase64String(challenge), signature, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1))
                    {
                        return null;
                    }
                    var subject = certificate.GetNameInfo(X509NameType.SimpleName, false);
                    return config.Users.FirstOrDefault(u => u.CertificateSubject != null && u.CertificateSubject == subject);
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is InvalidOperationException)
            {
                return null;
            }
        }

        private void Record(string username, JsonNode claims)
        {
            ReceivedClaims.Enqueue((username, claims?.DeepClone()));
            Console.WriteLine($"controller: claims from {username}: {claims?.ToJsonString()}");
        }

        private static X509Certificate2 LoadOrCreateCertificate(string pemPath)
        {
            var pfxPath = Path.ChangeExtension(pemPath, ".pfx");
            if (!File.Exists(pfxPath) || !File.Exists(pemPath))
            {
                using (var rsa = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=Evsatix controller stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName("localhost");
                    names.AddIpAddress(IPAddress.Loopback);
                    request.CertificateExtensions.Add(names.Build());
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                    using (var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)))
                    {
                        File.WriteAllBytes(pfxPath, created.Export(X509ContentType.Pkcs12));
                        File.WriteAllText(pemPath, created.ExportCertificatePem() + "\n");
                    }
                }
            }
            return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, null);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Controller [config.json]; runs until Ctrl+C or SIGTERM.
        /// </summary>
        public static void Main(string[] args)
        {
            using (var server = ControllerServer.Start(args.Length > 0 ? args[0] : "controller.json"))
            {
                server.WaitForShutdown();
            }
        }
    }
}
