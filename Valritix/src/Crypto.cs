using System;
using System.Security.Cryptography;
using System.Text;

namespace Valritix
    {
    /// <summary>
    /// AES-256-CBC with both keys derived from the shared secret by PBKDF2. The IV is an HMAC of
    /// the plain text, so the same text and secret always give the same Base64 output (callers
    /// compare protected strings), and decrypting checks it again, so a wrong secret or corrupt
    /// data gives null.
    /// </summary>
    public static class Crypto
        {
        private static readonly byte[] _salt = Encoding.UTF8.GetBytes("Valritix.Crypto.Salt");
        private const int _iterations = 10000;

        /// <summary>
        /// Returns Base64 of IV followed by cipher text, or null when the text is null.
        /// </summary>
        public static string? EncryptStringAES(string plainText, string sharedSecret)
            {
            try
                {
                byte[] keys = DeriveKeys(sharedSecret);
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] iv = HMACSHA256.HashData(keys[32..], plain)[..16];
                using Aes aes = Aes.Create();
                aes.Key = keys[..32];
                byte[] cipher = aes.EncryptCbc(plain, iv);
                byte[] ret = new byte[iv.Length + cipher.Length];
                iv.CopyTo(ret, 0);
                cipher.CopyTo(ret, iv.Length);
                return Convert.ToBase64String(ret);
                }
            catch
                {
                return null;
                }
            }

        /// <summary>
        /// Returns the plain text, or null for text that is not Base64, is corrupt or was
        /// encrypted with another secret.
        /// </summary>
        public static string? DecryptStringAES(string cipherText, string sharedSecret)
            {
            try
                {
                byte[] data = Convert.FromBase64String(cipherText);
                byte[] keys = DeriveKeys(sharedSecret);
                using Aes aes = Aes.Create();
                aes.Key = keys[..32];
                byte[] plain = aes.DecryptCbc(data[16..], data[..16]);
                byte[] iv = HMACSHA256.HashData(keys[32..], plain)[..16];
                if (!CryptographicOperations.FixedTimeEquals(iv, data[..16]))
                    {
                    return null;
                    }

                return Encoding.UTF8.GetString(plain);
                }
            catch
                {
                return null;
                }
            }

        /// <summary>
        /// 64 bytes: the AES key, then the HMAC key.
        /// </summary>
        private static byte[] DeriveKeys(string sharedSecret)
            {
            return Rfc2898DeriveBytes.Pbkdf2(sharedSecret, _salt, _iterations, HashAlgorithmName.SHA256, 64);
            }
        }
    }
