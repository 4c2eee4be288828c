/*
 * Answers configuration queries for the service from a FileConfigurator, reading the provider,
 * controller URL, credentials and certificate paths from its credentials section. Setters, store
 * methods and remove methods do nothing, so values change only through the underlying file and
 * ReloadConfiguration. Certificate lookups load the file through CertificateManager.ReadCert and
 * report the certificate's simple subject name, or its hash as the id.
 */
using System.Security.Cryptography.X509Certificates;
using Stratus.LinuxClient.Resources;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Stratus.LinuxClient.Shared.Service
{
    public class ServiceConfigurator : IConfiguratorManager
    {
        /// <summary>
        /// Protected so ServiceSettingsManager can read other sections through the same
        /// configurator.
        /// </summary>
        protected FileConfigurator FileConfigurator { get; private set; }

        public ServiceConfigurator(FileConfigurator fileConfigurator)
        {
            FileConfigurator = fileConfigurator;
        }

        public string ServiceProvider
        {
            get => FileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.ServiceProviderIdentifier);
            set { } // cant be stored
        }

        public string ServiceControllerUrl
        {
            get => FileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.ControllerUrlIdentifier);
            set { }
        }

        /// <summary>
        /// Returns the subject's simple name, usually its common name, because the false argument
        /// selects the subject rather than the issuer. Returns null when ReadCert yields no
        /// certificate.
        /// </summary>
        private string FetchCertificateSubjectName(string path, string password)
        {
            var certificate = CertificateManager.ReadCert(path, password);
            if (certificate != null)
            {
                return certificate.GetNameInfo(X509NameType.SimpleName, false);
            }
            return null;
        }
        
        public string ServiceAuthenticationCertificateName
        {
            get
            {
                var configPath = FileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                    FileConfigurator.AuthenticationCertificatePathIdentifier);
                // An empty or missing path stops the lookup before the password is read.
                if (string.IsNullOrEmpty(configPath)) return null;
                var configPassword = FileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                    FileConfigurator.AuthenticationCertificatePasswordIdentifier);
                return FetchCertificateSubjectName(configPath, configPassword);
            }
            set { }
        }

        public void RemoveControllerUrl()
        {
        }

        public void RemoveProvider()
        {
        }

        public void RemoveCredentials()
        {
        }

        public void RemoveCaCert(string hostname)
        {
        }

        public void RemoveAuthenticationCertificateName()
        {
        }

        public void StoreCredentials(Credentials credentials)
        {
        }

        public void StoreCaCert(string hostname, string base64Certificate)
        {
        }

        public string StoreAuthenticationCert(string authenticationCertificatePath,
            string authenticationCertificatePassword)
        {
            return null;
        }

        public Credentials GetCredentials()
        {
            var username = FileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.UsernameIdentifier);
            var password = FileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.PasswordIdentifier);
            // Both values must contain non-whitespace text, so a password of "  " yields null
            // instead of half-filled credentials.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) return null;
            return new Credentials(username, password);
        }

        /// <summary>
        /// The hostname is not used, and every host gets the one configured CA path. The file is
        /// read with an empty password and only its subject name is returned.
        /// </summary>
        public string GetCaCert(string hostname)
        {
            var path = FileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.TrustedCertificatePathIdentifier);
            if (string.IsNullOrEmpty(path)) return null;
            return FetchCertificateSubjectName(path, string.Empty);
        }

        /// <summary>
        /// The name argument is not used, and the single configured certificate is returned. Id is
        /// GetCertHashString, the hex SHA-1 thumbprint, and this SecureCertificate is built without
        /// a storage reference.
        /// </summary>
        public SecureCertificate GetAuthenticationCert(string name)
        {
            var path = FileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.AuthenticationCertificatePathIdentifier);
            var password = FileConfigurator.Read(FileConfigurator.CredentialsSectionIdentifier,
                FileConfigurator.AuthenticationCertificatePasswordIdentifier);
            if (string.IsNullOrEmpty(path)) return null;
            var certificate = CertificateManager.ReadCert(path, password);
            if (certificate == null) return null;
            var certificateName = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return new SecureCertificate {Name = certificateName, Id = certificate.GetCertHashString()};
        }

        /// <summary>
        /// Nothing is cached here, so getters return the reloaded values straight after this call.
        /// </summary>
        public void ReloadConfiguration() => FileConfigurator.Reload();

        public string DisplayName { get; set; }
    }
}
