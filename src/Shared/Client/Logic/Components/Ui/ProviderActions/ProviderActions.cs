namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks for the controller's address; the answer fills ControllerUrl.
    /// </summary>
    public class ControllerUrlRequest : UiAction
    {
        public string ControllerUrl { get; set; }
    }

    /// <summary>
    /// Asks for the credentials for Controller; the answer fills Username and Password.
    /// </summary>
    public class CredentialsRequest : UiAction
    {
        public CredentialsRequest(string controller)
        {
            Controller = controller;
        }

        public string Controller { get; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Asks whether to trust the certificate a controller presented; an answer trusts it, a
    /// cancel does not.
    /// </summary>
    public class TrustCertificateRequest : UiAction
    {
        public TrustCertificateRequest(string host, string subject, string thumbprint)
        {
            Host = host;
            Subject = subject;
            Thumbprint = thumbprint;
        }

        public string Host { get; }
        public string Subject { get; }
        public string Thumbprint { get; }
    }
}
