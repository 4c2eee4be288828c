using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Debug;

namespace Stratus.LinuxClient.Shared
{
    public static class LinuxCertificateManager
    {
        /// <summary>
        /// An RSA PKCS#1 signature over the SHA-512 hash of data, or null when the certificate has
        /// no RSA private key. The key comes from the file, so no PIN is needed.
        /// </summary>
        public static byte[] SignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin)
        {
            requiresPin = false;
            using (var key = certificate.GetRSAPrivateKey())
            {
                if (key == null)
                {
                    Log.Error($"The certificate {certificate.Subject} has no RSA private key");
                    return null;
                }
                return key.SignData(data, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
