using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Until stopped: signs in, applies the routes, then every DeviceClaimsUpdateInterval posts
    /// the claims when they changed and applies the routes the controller answers. A failure is
    /// logged and the client signs in again after RetryInterval. A service never asks the UI.
    /// </summary>
    public class ClientLogic
    {
        private readonly AppConfiguration _configuration;
        private readonly IVpnDriver _driver;
        private readonly ActionCenter _actionCenter;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly bool _isService;
        private readonly DeviceClaimCollector _claimCollector;
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private readonly AutoResetEvent _signedOut = new AutoResetEvent(false);
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly HashSet<string> _offeredVersions = new HashSet<string>();
        private readonly Dictionary<string, string> _scriptResults = new Dictionary<string, string>();
        private readonly object _routesLock = new object();
        private IList<string> _routes = new List<string>();
        private SignedInStatusAction _status;
        private X509Certificate2 _untrustedCertificate;
        private System.Threading.Thread _thread;

        public ClientLogic(AppConfiguration configuration, IVpnDriver driver, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic, ClientType clientType, bool isService)
        {
            _configuration = configuration;
            _driver = driver;
            _actionCenter = actionCenter;
            _versionUpdateLogic = versionUpdateLogic;
            _isService = isService;
            _claimCollector = new DeviceClaimCollector(configuration, clientType);
        }

        private ISettingsManager Settings => _configuration.SettingsManager;

        private ISecureStorage Storage => _configuration.SecureStorage;

        private bool Stopped => _stopped.WaitOne(0);

        public void Start()
        {
            _actionCenter.ShortcutHandler.Register("signOut", SignOut);
            _thread = LongThread.Run(Run, "Client logic");
        }

        /// <summary>
        /// Ends the sessions and withdraws the routes.
        /// </summary>
        public void Stop()
        {
            _stopped.Set();
            _cancel.Cancel();
            _thread?.Join(TimeSpan.FromSeconds(10));
            WithdrawRoutes();
            ShowStatus(null);
            (_driver as IDisposable)?.Dispose();
        }

        private void Run()
        {
            while (!Stopped)
            {
                try
                {
                    RunSession();
                }
                catch (Exception e)
                {
                    if (Stopped)
                    {
                        return;
                    }
                    Log.Error($"Session ended: {e.Message}");
                    _stopped.WaitOne(Settings.TimeoutSettings.RetryInterval);
                }
            }
        }

        /// <summary>
        /// Returns when the user signs out or the logic is stopped; throws on any failure.
        /// </summary>
        private void RunSession()
        {
            (Settings as IConfiguratorManager)?.ReloadConfiguration();
            var controllerUrl = Settings.ControllerUrl ?? AskControllerUrl();
            using (var controller = new ControllerClient(controllerUrl, Settings.TimeoutSettings,
                       (certificate, chain, errors) => IsTrusted(controllerUrl.Host, certificate, chain, errors), _cancel.Token))
            {
                var claims = _claimCollector.Collect(_scriptResults);
                var login = SignIn(controller, controllerUrl, claims);
                Log.Info($"Signed in to {controllerUrl.Host} as {login.DisplayName}");
                Settings.DisplayName = login.DisplayName;
                if (login.Cookie != null)
                {
                    Storage.StoreOnBoardingCookie(controllerUrl.Host, login.Cookie);
                }
                RunScripts(login.Scripts);
                ApplyRoutes(login.Routes);
                ShowStatus(new SignedInStatusAction(login.DisplayName, controllerUrl.ToString(), string.Join(", ", _routes)));
                OfferUpdate(login.ClientUpdate);

                var wakeUps = new WaitHandle[] {_stopped, _signedOut};
                while (WaitHandle.WaitAny(wakeUps, Settings.TimeoutSettings.DeviceClaimsUpdateInterval) == WaitHandle.WaitTimeout)
                {
                    var current = _claimCollector.Collect(_scriptResults);
                    if (current.Equals(claims))
                    {
                        continue;
                    }
                    var routes = WithTrust(controllerUrl, () => controller.PostClaims(login.Token, current));
                    claims = current;
                    Log.Info("Claims changed and were sent");
                    ApplyRoutes(routes);
                }
            }
        }

        private LoginResponse SignIn(ControllerClient controller, Uri controllerUrl, ComparableDictionary claims)
        {
            var body = new JObject();
            var certificateName = Settings.PreferredAuthenticationCertificateName;
            if (!string.IsNullOrEmpty(certificateName) && Storage is ISignableSecureCertificate signer)
            {
                var challenge = WithTrust(controllerUrl, controller.GetChallenge);
                var certificate = new SecureCertificate(signer) {Name = certificateName};
                var signature = signer.SignSecureCertificateData(certificate, Convert.FromBase64String(challenge), out _)
                                ?? throw new CryptographicException($"Unable to sign with certificate '{certificateName}'");
                body["certificate"] = Convert.ToBase64String(signer.FetchSecureCertificateDer(certificate));
                body["challenge"] = challenge;
                body["signature"] = Convert.ToBase64String(signature);
            }
            else
            {
                var credentials = Storage.FetchCredentials();
                if (string.IsNullOrEmpty(credentials?.Username) || string.IsNullOrEmpty(credentials.Password))
                {
                    credentials = AskCredentials(controllerUrl);
                    Storage.StoreCredentials(credentials);
                }
                body["username"] = credentials.Username;
                body["password"] = credentials.Password;
            }
            var cookie = Storage.FetchOnBoardingCookie(controllerUrl.Host);
            if (cookie != null)
            {
                body["cookie"] = cookie;
            }
            body["claims"] = JToken.FromObject(claims);

            var login = WithTrust(controllerUrl, () => controller.Login(body));
            if (login == null)
            {
                Storage.RemoveCredentials();
                _actionCenter.RequestNewInput(new ErrorMessage(DisplayMessages.LoginFailed));
                throw new UnauthorizedAccessException($"{controllerUrl.Host} refused the sign-in");
            }
            return login;
        }

        /// <summary>
        /// Runs a request; when the controller's certificate is not trusted, asks the UI to trust
        /// it, stores it as the host's CA certificate and runs the request again.
        /// </summary>
        private T WithTrust<T>(Uri controllerUrl, Func<T> request)
        {
            while (true)
            {
                _untrustedCertificate = null;
                try
                {
                    return request();
                }
                catch (HttpRequestException) when (_untrustedCertificate != null)
                {
                    var certificate = _untrustedCertificate;
                    if (!Ask(new TrustCertificateRequest(controllerUrl.Host, certificate.Subject, certificate.Thumbprint)))
                    {
                        throw new AuthenticationException($"The certificate of {controllerUrl.Host} is not trusted");
                    }
                    Storage.StoreCaCertificate(controllerUrl.Host, Convert.ToBase64String(certificate.RawData));
                }
            }
        }

        /// <summary>
        /// Trusted when the chain is valid, when it builds to the CA certificate stored for the
        /// host, or when the storage verifies the certificate. Otherwise the chain's root is kept
        /// so that the user can be asked.
        /// </summary>
        private bool IsTrusted(string host, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }
            if (certificate == null)
            {
                return false;
            }
            var stored = Storage.FetchCaCertificate(host);
            if (!string.IsNullOrEmpty(stored) && BuildsTo(certificate, stored))
            {
                return true;
            }
            if (Storage.VerifyCertificate(Convert.ToBase64String(certificate.RawData)))
            {
                return true;
            }
            var root = chain != null && chain.ChainElements.Count > 0 ? chain.ChainElements[chain.ChainElements.Count - 1].Certificate : certificate;
            _untrustedCertificate = X509CertificateLoader.LoadCertificate(root.RawData);
            Log.Warn($"The certificate of {host} ({certificate.Subject}) is not trusted: {errors}");
            return false;
        }

        private static bool BuildsTo(X509Certificate2 certificate, string base64CaCertificate)
        {
            try
            {
                using (var ca = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64CaCertificate)))
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.Add(ca);
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return chain.Build(certificate);
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                Log.Warn($"The stored CA certificate is unusable: {e.Message}");
                return false;
            }
        }

        private Uri AskControllerUrl()
        {
            var request = new ControllerUrlRequest();
            var url = Ask(request) ? UrlFormatter.NormalizedControllerUrl(request.ControllerUrl) : null;
            Settings.ControllerUrl = url ?? throw new InvalidOperationException("No controller URL is configured");
            return url;
        }

        private Credentials AskCredentials(Uri controllerUrl)
        {
            var request = new CredentialsRequest(controllerUrl.Host);
            if (!Ask(request) || string.IsNullOrEmpty(request.Username) || string.IsNullOrEmpty(request.Password))
            {
                throw new InvalidOperationException("No credentials were given");
            }
            return new Credentials(request.Username, request.Password);
        }

        /// <summary>
        /// Shows the request and waits for the answer (true) or a cancel (false). A service has no
        /// one to ask and gives false at once.
        /// </summary>
        private bool Ask(UiAction request)
        {
            if (_isService)
            {
                return false;
            }
            _actionCenter.RequestNewInput(request);
            if (WaitHandle.WaitAny(new[] {_stopped, request.Settled}) == 0)
            {
                _actionCenter.RemoveRequest(request);
                throw new OperationCanceledException("The client is stopping");
            }
            return request.Answered;
        }

        private void RunScripts(IList<Script> scripts)
        {
            foreach (var script in scripts ?? new List<Script>())
            {
                try
                {
                    _scriptResults[script.Name] = _configuration.DeviceScriptHandler.Run(script.Name, script.Content);
                }
                catch (Exception e)
                {
                    Log.Error($"Script '{script.Name}' failed: {e.Message}");
                }
            }
        }

        private void OfferUpdate(ClientUpdate update)
        {
            if (string.IsNullOrEmpty(update?.Version) || string.IsNullOrEmpty(update.Url) ||
                update.Version == _configuration.SystemInformationProvider.GetClientVersion() || !_offeredVersions.Add(update.Version))
            {
                return;
            }
            Log.Info($"Client version {update.Version} is offered");
            _versionUpdateLogic.TriggerVersionUpdate(update.Url);
        }

        private void ApplyRoutes(IList<string> routes)
        {
            lock (_routesLock)
            {
                _routes = _driver.SetRoutes(routes ?? new List<string>());
                Log.Info($"Routes applied: {string.Join(", ", _routes)}");
            }
        }

        private void WithdrawRoutes()
        {
            lock (_routesLock)
            {
                if (_routes.Count == 0)
                {
                    return;
                }
                try
                {
                    _driver.SetRoutes(new List<string>());
                    Log.Info("Routes withdrawn");
                }
                catch (Exception e)
                {
                    Log.Error($"Unable to withdraw the routes: {e.Message}");
                }
                _routes = new List<string>();
            }
        }

        private void ShowStatus(SignedInStatusAction status)
        {
            if (_status != null)
            {
                _actionCenter.RemoveRequest(_status);
            }
            _status = status;
            if (status != null)
            {
                _actionCenter.RequestNewInput(status);
            }
        }

        private void SignOut()
        {
            Log.Info("Signing out");
            Storage.RemoveCredentials();
            WithdrawRoutes();
            ShowStatus(null);
            _signedOut.Set();
        }
    }
}
