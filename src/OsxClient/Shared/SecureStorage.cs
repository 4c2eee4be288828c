/*
 * Keeps the client's secrets (credentials, CA and client certificates, onboarding cookies, SPA
 * configuration and profiles) as password items in one macOS keychain. Each item is addressed by
 * an account name and by a tag passed as the Keychain comment. The account name is built from a
 * fixed prefix plus a hostname, distinguished name or id. The tag is SDPTag for most items and
 * SDPOnBoardingCookieTag for onboarding cookies. Writes go through Store, which turns an empty
 * value into a delete, so most Remove methods are stores of empty strings. Fetches return null
 * when an item is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Tokens;
using Shared.Client.App.Interfaces;

namespace Stratus.OsxClient.Shared
{
    public class SecureStorage : ISecureStorage
    {
        private readonly Keychain _keychain;


        private const string KeychainName = "EvsaTix SDP";
        private const string SpaConfigKeyName = "_SpaConfig";

        /// <summary>
        /// Tag under which credentials, certificates, SPA configuration and profiles are stored and
        /// looked up. The CA, client-certificate and credential tags below are passed only as
        /// descriptions, and ProfileTag also serves as the account prefix for profiles.
        /// </summary>
        public const string SDPTag = "Evsatix SDP";
        public const string SDPOnBoardingCookieTag = "OnBoardingCookie";
        public const string SDPCACertTag = "CACertificate";
        public const string SDPClientCertTag = "ClientCertificate";
        public const string SDPCredentialTag = "Credentials";
        public const string ProfileTag = "Profile";

        public SecureStorage()
        {
            _keychain = new Keychain(KeychainName);
        }


        
        /// <summary>
        /// Only the exact empty string maps to null; whitespace is returned unchanged.
        /// </summary>
        private string NullIfEmptyString(string data)
        {
            if (data == string.Empty)
            {
                return null;
            }
            return data;
        }

        /// <summary>
        /// Used for credentials and SPA configuration, so a stored empty value reads back as null
        /// there. The other fetch methods return stored values as they are.
        /// </summary>
        private string Fetch(string name)
        {
            if (_keychain.GetPassword(name, out var result, SDPTag))
            {
                return NullIfEmptyString(result);
            }
            return null;
        }

        /// <summary>
        /// Both parts are read separately, so either may be null, e.g. a stored username without a
        /// password gives Credentials with a null password.
        /// </summary>
        public Credentials FetchCredentials()
        {
            var username = Fetch("username");
            var password = Fetch("password");
            return new Credentials(username, password);
        }

        /// <summary>
        /// A null or empty value deletes the item under name and comment instead of storing it. The
        /// description is used only when writing.
        /// </summary>
        private void Store(string name, string value, string comment, string description)
        {
            if (string.IsNullOrEmpty(value))
            {
                _keychain.DeletePassword(name, comment);
            }
            else
            {
                _keychain.SetPassword(name, value, comment, description);
            }
        }

        public void StoreOnBoardingCookie(string key, string value)
        {
            Store(key, value, SDPOnBoardingCookieTag, SDPOnBoardingCookieTag);
        }

        /// <summary>
        /// Looks up under the onboarding-cookie tag, matching StoreOnBoardingCookie. The value is
        /// returned without Fetch's empty-to-null mapping.
        /// </summary>
        public string FetchOnBoardingCookie(string key)
        {
            if (_keychain.GetPassword(key, out var result, SDPOnBoardingCookieTag))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Keychain storage is always reported as available; no check is made.
        /// </summary>
        public bool Available()
        {
            return true;
        }

        /// <summary>
        /// Username and password are stored as two separate items. A null or empty field deletes
        /// its item rather than overwriting it.
        /// </summary>
        public void StoreCredentials(Credentials credentials)
        {
            Store("username", credentials.Username, SDPTag, SDPCredentialTag);
            Store("password", credentials.Password, SDPTag, SDPCredentialTag);
        }

        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            Store($"CA-Cert-{hostname}", base64EncodedCaCertificate, SDPTag, SDPCACertTag);
        }

        public string FetchCaCertificate(string hostname)
        {
            if (_keychain.GetPassword($"CA-Cert-{hostname}", out var result, SDPTag))
            {
                return result;
            }
            return null;
        }

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            Store($"Next-CA-Cert-{hostname}", base64EncodedCaCertificate, SDPTag, SDPCACertTag);
        }

        public string FetchNextCaCertificate(string hostname)
        {
            if (_keychain.GetPassword($"Next-CA-Cert-{hostname}", out var result, SDPTag))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Promotes the pending CA certificate for a hostname to the current one, then renames
        /// onboarding-cookie accounts from the previous prefix to the next under the cookie tag.
        /// For hostname h, it reads "Next-CA-Cert-h", writes it as "CA-Cert-h", then deletes the
        /// next entry. If no next certificate exists, the current one is deleted too, because
        /// storing null goes through Store's delete branch.
        /// </summary>
        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix,
            string nextOnBoardingPrefix)
        {
            var nextCaCert = FetchNextCaCertificate(hostname);
            StoreCaCertificate(hostname, nextCaCert);
            StoreNextCaCertificate(hostname, string.Empty);
            _keychain.RenameKeys(previousOnBoardingPrefix, nextOnBoardingPrefix, SDPOnBoardingCookieTag);
        }

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12)
        {
            Store($"Client-Cert-{distinguishedName}", base64EncodedPkcs12, SDPTag, SDPClientCertTag);
        }

        public void RemoveCaCertificate(string hostname)
        {
            // Storing an empty string goes through Store's delete branch, so this removes the
            // "CA-Cert-{hostname}" item.
            StoreCaCertificate(hostname, string.Empty);
        }

        public void RemoveClientCertificate(string distinguishedName)
        {
            StoreClientCertificate(distinguishedName, string.Empty);
        }

        public void RemoveCredentials()
        {
            Store("username", string.Empty, SDPTag, SDPCredentialTag);
            Store("password", string.Empty, SDPTag, SDPCredentialTag);
        }

        public string FetchClientCertificate(string distinguishedName)
        {
            if (_keychain.GetPassword($"Client-Cert-{distinguishedName}", out var result, SDPTag))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Invalid base64 throws FormatException from the decode, which sits outside the try, so it
        /// reaches the caller. Failures while building or evaluating the trust are logged and
        /// return false.
        /// </summary>
        public bool VerifyCertificate(string base64EncodedCertificate)
        {
            var certificateData = Convert.FromBase64String(base64EncodedCertificate);
            try
            {
                var cert = new Security.SecCertificate(certificateData);
                var policy = Security.SecPolicy.CreateBasicX509Policy();
                var trust = new Security.SecTrust(cert, policy);
                var trustResult = trust.Evaluate();
                // Only the Unspecified and Proceed trust results count as trusted; every other
                // result returns false.
                if (trustResult == Security.SecTrustResult.Unspecified || trustResult == Security.SecTrustResult.Proceed)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The global:: prefix is needed because inside Stratus.OsxClient.Shared the bare
                // name Shared would resolve to this namespace, not to the logging library.
                global::Shared.Debug.Log.Error(ex.ToString());
            }
            return false;
        }

        public string GetSpaConfig()
        {
            return Fetch(SpaConfigKeyName);
        }

        public void ClearSpaConfig()
        {
            // Deletes directly under SDPTag, the same tag GetSpaConfig reads through Fetch.
            _keychain.DeletePassword(SpaConfigKeyName, SDPTag);
        }

        public void Wipe()
        {
			_keychain.Wipe();
        }

        public void ImportItems(string jsonString)
        {
            _keychain.ImportItems(jsonString);
        }

        /// <summary>
        /// Lists accounts under SDPTag that start with "Profile" and strips that prefix, so an
        /// account "Profile42" yields the id "42".
        /// </summary>
        public List<string> FetchProfileIds()
        {
            var prefix = ProfileTag;

            return _keychain.FindKeys(prefix, SDPTag)
                .Select(r => r.Account.Substring(prefix.Length)).ToList();
            
        }

        public void StoreProfile(string id, string data)
        {
            // The literal "Profile" must match ProfileTag for FetchProfileIds to find the item.
            // Null or empty data deletes the profile.
            Store($"Profile{id}", data, SDPTag, ProfileTag);
        }

        public string LoadProfile(string id)
        {
            if (_keychain.GetPassword($"Profile{id}", out var result, SDPTag))
            {
                return result;
            }
            return null;
        }

        public void RemoveProfile(string id)
        {
            _keychain.DeletePassword($"Profile{id}", SDPTag);           
        }
    }
}
