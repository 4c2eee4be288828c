using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;

namespace Stratus.LinuxClient.Shared.Service
{
    /// <summary>
    /// Implements the service's secure storage and certificate signing on top of two stores. The
    /// FileConfigurator supplies credentials and the CA and authentication certificate paths and
    /// password. The SettingsManager holds onboarding cookies, client certificates and a staged
    /// next CA certificate per hostname. Several store and remove methods are empty and Available
    /// reports false. The configured authentication certificate is reloaded from its file for every
    /// listing, signature and DER export.
    /// </summary>
    public class ServiceSecureStorage : ISecureStorage, ISignableSecureCertificate
    {
        private readonly FileConfigurator _fileConfigurator;
        private readonly SettingsManager _settingsManager;
        /// <summary>
        /// Used as a key prefix joined directly to the distinguished name, with no separator.
        /// </summary>
        private const string ClientCertificateIdentifier = "ClientCertificate";
        /// <summary>
        /// Joined directly to the hostname, for example "NextCaCertificate" + "host1" gives
        /// "NextCaCertificatehost1".
        /// </summary>
        private const string NextCaCertificateIdentifier = "NextCaCertificate";

        public ServiceSecureStorage(SettingsManager settingsManager, FileConfigurator fileConfigurator)
        {
            _settingsManager = settingsManager;
            _fileConfigurator = fileConfigurator;
        }

        public void StoreCredentials(Credentials credentials)
        {
        }

        public Credentials FetchCredentials()
        {
            var username = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.UsernameIdentifier);
            var password = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.PasswordIdentifier);
            // Same rule as the configurator: both fields must be non-blank, or null is returned.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) return null;
            return new Credentials(username, password);
        }

        public void RemoveCredentials()
        {
        }

        /// <summary>
        /// The list is empty or holds one entry. The wrapper is built with this instance, so
        /// signing and DER export for it come back to the methods below.
        /// </summary>
        public List<SecureCertificate> FetchAuthenticationCertificates()
        {
            var certificate = FetchConfiguredAuthenticationCertificate();
            var certificateList = new List<SecureCertificate>();
            if (certificate != null)
            {
                var certificateName = certificate.GetNameInfo(X509NameType.SimpleName, false);
                var certificateWrapper = new SecureCertificate(this)
                    {Name = certificateName, Id = certificate.GetCertHashString()};

                certificateList.Add(certificateWrapper);
            }
            return certificateList;
        }

        public void StoreOnBoardingCookie(string key, string value)
        {
            // Keys are lowercased here and in FetchOnBoardingCookie, so "Token" and "token"
            // address the same entry.
            _settingsManager.SecureStore(key.ToLowerInvariant(), value);
        }

        public string FetchOnBoardingCookie(string key)
        {
            return _settingsManager.SecureFetch(key.ToLowerInvariant());
        }

        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
        }

        /// <summary>
        /// The hostname is ignored, and the single configured CA file is used for every host.
        /// </summary>
        public string FetchCaCertificate(string hostname)
        {
            var caCertPath = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.TrustedCertificatePathIdentifier);
            if (string.IsNullOrEmpty(caCertPath))
            {
                Log.Error($"Missing CA certificate path in configuration file.");
                return null;
            }

            try
            {
                // The file is loaded with an empty password. Exporting as X509ContentType.Cert
                // yields the DER certificate alone, without a private key, and that is
                // Base64-encoded.
                var cert = new X509Certificate2(caCertPath, "", X509KeyStorageFlags.Exportable);
                return Convert.ToBase64String(cert.Export(X509ContentType.Cert));
            }
            catch (FileNotFoundException) {
                Log.Error("CA cert file not found: " + caCertPath);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Log.Error("Invalid CA cert file: " + caCertPath + " with exception: " + e.Message);
            }
            catch (Exception e)
            {
                Log.Error("CA cert file exception: " + e.Message);
            }
            // Every failure is logged and reported as null, so callers cannot tell a missing file
            // from an invalid one.
            return null;
        }

        public void RemoveCaCertificate(string hostname)
        {
        }

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            // Stored with StoreValue, not SecureStore, and read back with GetValue.
            _settingsManager.StoreValue(NextCaCertificateIdentifier + hostname, base64EncodedCaCertificate);
        }

        public string FetchNextCaCertificate(string hostname)
        {
            return _settingsManager.GetValue(NextCaCertificateIdentifier + hostname);
        }

        /// <summary>
        /// Writes the staged CA for the hostname over the configured CA file, drops the staged
        /// value, and then renames the secure onboarding keys from the old prefix to the new one.
        /// </summary>
        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix,
            string nextOnBoardingPrefix)
        {
            var nextCaCert = FetchNextCaCertificate(hostname);
            // When no staged CA exists, the value is null and FromBase64String throws before any
            // file is touched.
            var nextCaCertBytes = Convert.FromBase64String(nextCaCert);
            var caCertPath = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.TrustedCertificatePathIdentifier);
            try
            {
                // The comparison is case-sensitive: "ca.pem" gets PEM text, while "ca.PEM" or
                // "ca.crt" gets raw DER bytes.
                if (Path.GetExtension(caCertPath) == ".pem")
                {
                    using (var w = new StreamWriter(caCertPath, false))
                    {
                        w.WriteLine("-----BEGIN CERTIFICATE-----");
                        // InsertLineBreaks wraps the Base64 body at 76 characters so it spans
                        // several lines between the markers.
                        w.WriteLine(Convert.ToBase64String(nextCaCertBytes, Base64FormattingOptions.InsertLineBreaks));
                        w.WriteLine("-----END CERTIFICATE-----");
                    }
                } 
                else
                {
                    File.WriteAllBytes(caCertPath, nextCaCertBytes);
                }
                // Other exceptions, such as an I/O error, propagate from here and skip both this
                // removal and the key rename below.
                _settingsManager.RemoveValue(NextCaCertificateIdentifier + hostname);
            }
            // If the pem file is defined in a root only location we will not be able to overwrite it 
            // But storing it in memory will help us trust the backend during this session at least.
            // The next time the service starts we will take the new CA from the storage file again... 
            catch (UnauthorizedAccessException)
            {
                Log.Error("Failed to overwrite the CA certificate file. Will use it in-memory and migrate every time from the setting file until there is another next CA.");
            }      
            // This rename runs after a successful write and also after an access-denied failure.
            _settingsManager.RenameSecureKeys(
                previousOnBoardingPrefix, 
                nextOnBoardingPrefix);
        }

        private string ClientCertificateKey(string distinguishedName)
        {
            // For example, "CN=dev" becomes "ClientCertificateCN=dev".
            return ClientCertificateIdentifier + distinguishedName;
        }

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12)
        {
            _settingsManager.SecureStore(ClientCertificateKey(distinguishedName), base64EncodedPkcs12);
        }

        public string FetchClientCertificate(string distinguishedName)
        {
            return _settingsManager.SecureFetch(ClientCertificateKey(distinguishedName));
        }

        public void RemoveClientCertificate(string distinguishedName)
        {
            // Removal goes through RemoveValue on the same key that SecureStore wrote.
            _settingsManager.RemoveValue(ClientCertificateKey(distinguishedName));
        }

        public bool VerifyCertificate(string base64EncodedCertificate)
        {
            return false;
        }

        public string GetSpaConfig()
        {
            return null;
        }

        public void StoreSpaConfig(string urlConfigString)
        {
        }

        public void ClearSpaConfig()
        {
        }
        
        public void Wipe()
        {
        }

        public bool Available()
        {
            return false;
        }

        /// <summary>
        /// The file is read again on each call, so a replaced certificate or password takes effect
        /// on the next listing, signature or export.
        /// </summary>
        private X509Certificate2 FetchConfiguredAuthenticationCertificate()
        {
            var path = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.AuthenticationCertificatePathIdentifier);
            var password = _fileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.AuthenticationCertificatePasswordIdentifier);
            return CertificateManager.ReadCert(path, password);
        }

        /// <summary>
        /// The certificate argument is ignored, and the configured certificate always signs. With
        /// none configured, null is returned and requiresPin stays false. Otherwise
        /// LinuxCertificateManager sets requiresPin.
        /// </summary>
        public byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin)
        {
            var certificateFromConfig = FetchConfiguredAuthenticationCertificate();
            requiresPin = false;
            return certificateFromConfig != null
                ? LinuxCertificateManager.SignDataSHA512RSA(certificateFromConfig, dataToSign, out requiresPin)
                : null;
        }

        /// <summary>
        /// As with signing, the argument is ignored and the configured certificate's DER encoding
        /// is returned, or null when none loads.
        /// </summary>
        public byte[] FetchSecureCertificateDer(SecureCertificate certificate)
        {
            var certificateFromConfig = FetchConfiguredAuthenticationCertificate();
            return certificateFromConfig == null ? null : CertificateManager.ExtractDer(certificateFromConfig);
        }
    }
}
