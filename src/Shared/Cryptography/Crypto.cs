using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography
{
    /// <summary>
    /// Encrypts strings under a key string. Current format: AES-CBC, key = SHA-256 of the key
    /// string, a random IV before the cipher text, base64. Legacy format: Rijndael with a 128-bit
    /// block, key and IV derived from the key string with a fixed salt, no stored IV. Bad base64
    /// throws FormatException, a wrong key or damaged data CryptographicException.
    /// </summary>
    public static class Crypto
    {
        private const int IvLength = 16;
        private static readonly byte[] LegacySalt = Encoding.ASCII.GetBytes("Evsatix SDP salt");

        public static string Encrypt(string plainText, string key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                aes.GenerateIV();
                var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
                return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
            }
        }

        public static string Decrypt(string cipherText, string key)
        {
            var data = Convert.FromBase64String(cipherText);
            if (data.Length <= IvLength)
            {
                throw new CryptographicException("Cipher text is too short");
            }
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                var plain = aes.DecryptCbc(data.AsSpan(IvLength), data.AsSpan(0, IvLength));
                return Encoding.UTF8.GetString(plain);
            }
        }

        public static string DecryptLegacy(string cipherText, string key)
        {
            var data = Convert.FromBase64String(cipherText);
            var derived = Rfc2898DeriveBytes.Pbkdf2(key, LegacySalt, 1000, HashAlgorithmName.SHA1, 32 + IvLength);
            using (var rijndael = Aes.Create())
            {
                rijndael.Key = derived.AsSpan(0, 32).ToArray();
                var plain = rijndael.DecryptCbc(data, derived.AsSpan(32, IvLength));
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
