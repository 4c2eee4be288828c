using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        Credentials FetchCredentials();

        void StoreCredentials(Credentials credentials);

        void RemoveCredentials();

        string FetchCaCertificate(string hostname);

        void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);

        bool VerifyCertificate(string base64EncodedCertificate);

        string FetchOnBoardingCookie(string key);

        void StoreOnBoardingCookie(string key, string value);
    }

    /// <summary>
    /// A storage that holds a certificate with its private key and signs with it.
    /// </summary>
    public interface ISignableSecureCertificate
    {
        byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin);

        byte[] FetchSecureCertificateDer(SecureCertificate certificate);
    }
}
