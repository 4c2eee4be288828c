using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Debug;

namespace Shared.Cryptography
{
    public static class CertificateManager
    {
        /// <summary>
        /// Reads a PKCS#12 file (with its private key) or a PEM or DER certificate. Gives null,
        /// and logs why, when the path is empty or the file is missing or unreadable.
        /// </summary>
        public static X509Certificate2 ReadCert(string path, string password)
        {
            if (string.IsNullOrEmpty(path))
            {
                Log.Error("No certificate path configured");
                return null;
            }
            try
            {
                var data = File.ReadAllBytes(path);
                return X509Certificate2.GetCertContentType(data) == X509ContentType.Pkcs12
                    ? X509CertificateLoader.LoadPkcs12(data, password, X509KeyStorageFlags.Exportable)
                    : X509CertificateLoader.LoadCertificate(data);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is CryptographicException)
            {
                Log.Error($"Unable to read certificate '{path}': {e.Message}");
                return null;
            }
        }

        public static byte[] ExtractDer(X509Certificate2 certificate)
        {
            return certificate.Export(X509ContentType.Cert);
        }
    }
}
