using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

namespace Shared.Client.Logic
{
    /// <summary>
    /// The controller's HTTPS API: GET challenge, POST login, POST claims.
    /// </summary>
    internal class ControllerClient : IDisposable
    {
        private readonly Uri _controllerUrl;
        private readonly HttpClient _http;
        private readonly CancellationToken _cancel;

        public ControllerClient(Uri controllerUrl, TimeoutSettings timeouts,
            Func<X509Certificate2, X509Chain, SslPolicyErrors, bool> trust, CancellationToken cancel)
        {
            _controllerUrl = controllerUrl;
            _cancel = cancel;
            // A certificate that is not an X509Certificate2 reaches trust as null.
            var handler = new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(timeouts.ConnectionTimeout),
                SslOptions = {RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    trust(certificate as X509Certificate2, chain, errors)}
            };
            // ConnectTimeout bounds only opening the connection. Timeout bounds the whole request,
            // including reading the body. Both are in seconds.
            _http = new HttpClient(handler) {Timeout = TimeSpan.FromSeconds(timeouts.RequestTimeout)};
        }

        public string GetChallenge()
        {
            return JObject.Parse(Send(HttpMethod.Get, "challenge", null, null))["challenge"]?.ToString();
        }

        /// <summary>
        /// Null when the controller refuses the sign-in.
        /// </summary>
        public LoginResponse Login(JObject body)
        {
            var response = Send(HttpMethod.Post, "login", body, null);
            // The response is null only when the controller answers 401.
            return response == null ? null : Serializer.Deserialize<LoginResponse>(response);
        }

        public IList<string> PostClaims(string token, ComparableDictionary claims)
        {
            // A 401 on claims means the session token is refused, so it throws instead of
            // returning null. Missing routes become an empty list.
            var response = Send(HttpMethod.Post, "claims", new JObject {["claims"] = JToken.FromObject(claims)}, token)
                           ?? throw new UnauthorizedAccessException("The controller refused the session token");
            return Serializer.Deserialize<LoginResponse>(response).Routes ?? new List<string>();
        }

        /// <summary>
        /// The body of the answer, or null for 401; other failures throw.
        /// </summary>
        private string Send(HttpMethod method, string path, JObject body, string token)
        {
            // Query and fragment are dropped and any trailing slash is trimmed, so exactly one
            // slash comes before the path: "host/api/?x=1" with "login" becomes "host/api/login".
            var request = new HttpRequestMessage(method, new Uri(_controllerUrl.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/" + path));
            if (body != null)
            {
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            }
            if (token != null)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            // This is a synchronous send; cancelling _cancel aborts it with an exception.
            using (var response = _http.Send(request, _cancel))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return null;
                }
                // Statuses other than success and 401 throw HttpRequestException.
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync(_cancel).GetAwaiter().GetResult();
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }

    internal class LoginResponse
    {
        public string Token { get; set; }
        public string DisplayName { get; set; }
        public IList<string> Routes { get; set; }
        public IList<Script> Scripts { get; set; }
        public ClientUpdate ClientUpdate { get; set; }
        public string Cookie { get; set; }
    }

    internal class Script
    {
        public string Name { get; set; }
        public string Content { get; set; }
    }

    internal class ClientUpdate
    {
        public string Version { get; set; }
        public string Url { get; set; }
    }
}
