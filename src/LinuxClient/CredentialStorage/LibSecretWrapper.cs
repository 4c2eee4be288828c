/*
 * Declares P/Invoke entry points into the native credentialstorage library for storing, fetching
 * and removing passwords by id and certificates by id and type. The bool results report success,
 * and the string results are marshalled back from native strings.
 */
using System.Runtime.InteropServices;

namespace Stratus.LinuxClient.CredentialStorage
{
    public class LibSecretWrapper
    {
        /// <summary>
        /// The runtime resolves this name with its native library probing, for example
        /// libcredentialstorage.so on Linux.
        /// </summary>
        private const string Dllname = "credentialstorage";

        [DllImport(Dllname)]
        public static extern bool credential_storage_init(string applicationName, string keyringName);

        [DllImport(Dllname)]
        public static extern bool credential_storage_store_password(string id, string password);

        [DllImport(Dllname)]
        public static extern string credential_storage_get_password(string id);

        [DllImport(Dllname)]
        public static extern bool credential_storage_remove_password(string id);

        [DllImport(Dllname)]
        public static extern bool credential_storage_store_certificate(string alias, string id, string type,
            string certificate);

        [DllImport(Dllname)]
        public static extern string credential_storage_get_certificate(string id, string type);

        [DllImport(Dllname)]
        public static extern bool credential_storage_remove_certificate(string id, string type);
    }
}
