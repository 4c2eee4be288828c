using Shared.Client.App.Interfaces;

namespace Shared.Client.Tokens
{
    public class Credentials
    {
        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public string Password { get; }
    }

    /// <summary>
    /// A certificate known by name and hash; Signer is the storage that can sign with it.
    /// </summary>
    public class SecureCertificate
    {
        public SecureCertificate()
        {
        }

        public SecureCertificate(ISignableSecureCertificate signer)
        {
            Signer = signer;
        }

        public string Name { get; set; }
        public string Id { get; set; }
        public ISignableSecureCertificate Signer { get; }
    }
}
