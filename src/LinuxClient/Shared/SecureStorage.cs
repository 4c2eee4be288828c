/*
 * Keeps credentials, certificates and the SPA config in the desktop keyring through
 * LibSecretWrapper, and keeps onboarding cookies encrypted in SettingsManager. The username is
 * stored in settings while its password sits in the keyring under that username, so fetching
 * credentials needs both. Certificates are stored under an alias "type:name" together with the
 * name and type, and are looked up by name and type. The availability flag from keyring
 * initialisation gates only the fetch methods; store and remove calls go to the wrapper either
 * way.
 */
using System;
using Stratus.LinuxClient.CredentialStorage;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Client.Resources;

namespace Stratus.LinuxClient.Shared
{
    public class SecureStorage : ISecureStorage
    {
        /// <summary>
        /// These identifiers are passed as the certificate type, which together with the hostname
        /// or distinguished name selects an entry.
        /// </summary>
        private const string CaCertIdentifier = "CaCert";
        private const string NextCaCertIdentifier = "NextCaCert";
        private const string ClientCertIdentifier = "ClientCert";
        /// <summary>
        /// Used as the account name of a password entry, so the SPA config is stored in the same
        /// way as a user's password.
        /// </summary>
        private const string SpaConfigIdentifier = "_SpaConfig";
        private readonly SettingsManager _settingsManager;
        /// <summary>
        /// Result of keyring initialisation; when false every fetch method returns null.
        /// </summary>
        private readonly bool _available;

        /// <summary>
        /// The application name is passed as both the application and the keyring name when the
        /// keyring is initialised.
        /// </summary>
        public SecureStorage(SettingsManager settingsManager, string applicationName)
        {
            _settingsManager = settingsManager;
            _available = LibSecretWrapper.credential_storage_init(applicationName, applicationName);
        }

        /// <summary>
        /// An empty or null username means "forget": the keyring password of the username in
        /// settings is removed, but the settings username itself is left unchanged. Otherwise the
        /// username is saved to settings before the password is stored under it.
        /// </summary>
        public void StoreCredentials(Credentials credentials)
        {
            if (string.IsNullOrEmpty(credentials.Username))
            {
                if (!string.IsNullOrEmpty(_settingsManager.Username))
                {
                    LibSecretWrapper.credential_storage_remove_password(_settingsManager.Username);
                }
                return;
            }

            _settingsManager.Username = credentials.Username;
            LibSecretWrapper.credential_storage_store_password(credentials.Username, credentials.Password);
        }

        /// <summary>
        /// Returns null when the keyring is unavailable, when no username is saved, or when the
        /// keyring has no password for it; only a complete pair produces Credentials.
        /// </summary>
        public Credentials FetchCredentials()
        {
            if(!_available)
            {
                return null;
            }
            var username = _settingsManager.Username;
            if (string.IsNullOrEmpty(username))
            {
                return null;
            }

            var password = LibSecretWrapper.credential_storage_get_password(username);
            if (string.IsNullOrEmpty(password))
            {
                return null;
            }
            return new Credentials(username, password);
        }

        /// <summary>
        /// The settings username is cleared even when it was already empty, so FetchCredentials
        /// returns null afterwards.
        /// </summary>
        public void RemoveCredentials()
        {
            var username = _settingsManager.Username;
            if (!string.IsNullOrEmpty(username))
            {
                LibSecretWrapper.credential_storage_remove_password(username);
            }

            _settingsManager.Username = null;
        }

        /// <summary>
        /// Keys are lowercased on both store and fetch, so lookups ignore case and match the
        /// lowercase names that SettingsManager.MigrateCaseSensitiveKeys produces.
        /// </summary>
        public void StoreOnBoardingCookie(string key, string value)
        {
            _settingsManager.SecureStore(key.ToLowerInvariant(), value);
        }

        public string FetchOnBoardingCookie(string key)
        {
            return _settingsManager.SecureFetch(key.ToLowerInvariant());
        }

        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            // For hostname "host1" the alias is "CaCert:host1"; lookup later uses only hostname
            // and type, not the alias.
            LibSecretWrapper.credential_storage_store_certificate(CreateCertificateAlias(CaCertIdentifier, hostname), hostname, CaCertIdentifier, base64EncodedCaCertificate);
        }

        public string FetchCaCertificate(string hostname)
        {

            if (!_available)
            {
                return null;
            }


            return LibSecretWrapper.credential_storage_get_certificate(hostname, CaCertIdentifier);
        }

        public void RemoveCaCertificate(string hostname)
        {
            LibSecretWrapper.credential_storage_remove_certificate(hostname, CaCertIdentifier);
        }

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            LibSecretWrapper.credential_storage_store_certificate(CreateCertificateAlias(NextCaCertIdentifier, hostname), hostname, NextCaCertIdentifier, base64EncodedCaCertificate);
        }

        public string FetchNextCaCertificate(string hostname)
        {

            if (!_available)
            {
                return null;
            }


            return LibSecretWrapper.credential_storage_get_certificate(hostname, NextCaCertIdentifier);
        }

        /// <summary>
        /// Promotes the next CA certificate to current: it is fetched, stored as the current one,
        /// its next entry is removed, and then onboarding cookies move from the previous prefix to
        /// the next. When the storage is unavailable the fetch gives null, and that null is what
        /// gets stored as current.
        /// </summary>
        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
        {
            var nextCaCertificate = FetchNextCaCertificate(hostname);
            StoreCaCertificate(hostname, nextCaCertificate);
            LibSecretWrapper.credential_storage_remove_certificate(hostname, NextCaCertIdentifier);
            _settingsManager.RenameSecureKeys(previousOnBoardingPrefix, nextOnBoardingPrefix);
        }

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12)
        {
            LibSecretWrapper.credential_storage_store_certificate(CreateCertificateAlias(ClientCertIdentifier, distinguishedName), distinguishedName, ClientCertIdentifier, base64EncodedPkcs12);
        }

        public string FetchClientCertificate(string distinguishedName)
        {

            if (!_available)
            {
                return null;
            }

            return LibSecretWrapper.credential_storage_get_certificate(distinguishedName, ClientCertIdentifier);
        }

        public void RemoveClientCertificate(string distinguishedName)
        {
            LibSecretWrapper.credential_storage_remove_certificate(distinguishedName, ClientCertIdentifier);
        }

        /// <summary>
        /// Always returns false; no certificate is checked here.
        /// </summary>
        public bool VerifyCertificate(string base64EncodedCertificate)
        {
            return false;
        }

        /// <summary>
        /// Example: type "ClientCert" and name "CN=dev" give "ClientCert:CN=dev".
        /// </summary>
        private static string CreateCertificateAlias(string type, string hostname)
        {
            return type + ":" + hostname;
        }

        public string GetSpaConfig()
        {

            if (!_available)
            {
                return null;
            }

            return LibSecretWrapper.credential_storage_get_password(SpaConfigIdentifier);
        }
        public void StoreSpaConfig(string urlConfigString)
        {
            LibSecretWrapper.credential_storage_store_password(SpaConfigIdentifier, urlConfigString);
        }

        public void ClearSpaConfig()
        {
            LibSecretWrapper.credential_storage_remove_password(SpaConfigIdentifier);
        }

        /// <summary>
        /// Does nothing; keyring entries and settings are left as they are.
        /// </summary>
        public void Wipe()
        {
        }

        public bool Available()
        {
            return _available;
        }
    }
}
