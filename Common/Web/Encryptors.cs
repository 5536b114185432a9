using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElreRo.Common.Encryptors
{
    /// <summary>
    /// File hashes and the text cipher shared with the web services: base64 of a 16-byte IV, the
    /// AES-256-CBC ciphertext and an HMAC-SHA256 of both, keyed by the SHA-256 of the key text.
    /// </summary>
    public static class EncryptorHelper
    {
        /// <summary>
        /// SHA-256 of the file's bytes as 64 lower-case hex digits.
        /// </summary>
        public static string GetFile256Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
            {
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        public static string Encrypt(string text, string key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey(key);
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(text);
                    var body = aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                    return Convert.ToBase64String(body.Concat(Mac(aes.Key, body)).ToArray());
                }
            }
        }

        /// <summary>
        /// Throws CryptographicException when the key is wrong or the data was altered.
        /// </summary>
        public static string Decrypt(string data, string key)
        {
            var bytes = Convert.FromBase64String(data);
            if (bytes.Length < 16 + 16 + 32)
            {
                throw new CryptographicException("EncryptorHelper.Decrypt data too short");
            }
            var body = bytes.Take(bytes.Length - 32).ToArray();
            var keyBytes = DeriveKey(key);
            if (!Mac(keyBytes, body).SequenceEqual(bytes.Skip(body.Length)))
            {
                throw new CryptographicException("EncryptorHelper.Decrypt wrong key or altered data");
            }
            using (var aes = Aes.Create())
            {
                aes.Key = keyBytes;
                aes.IV = body.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, 16, body.Length - 16));
                }
            }
        }

        static byte[] DeriveKey(string key)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? string.Empty));
            }
        }

        static byte[] Mac(byte[] key, byte[] body)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(body);
            }
        }
    }

    public static class RSAHelper
    {
        /// <summary>
        /// True when signature (base64, PKCS#1 v1.5 over SHA-256 of the UTF-8 data) was made with the
        /// private half of publicKey (RSA key XML); false for anything missing or malformed.
        /// </summary>
        public static bool Verify(string data, string signature, string publicKey)
        {
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(publicKey))
            {
                return false;
            }
            return TryCatch.Exec(() =>
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKey);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(data), "SHA256", Convert.FromBase64String(signature));
                }
            }, ex =>
            {
                FileLogger.Log(LogType.FILE, $"RSAHelper.Verify exception:{ex.Message}");
                return false;
            });
        }
    }
}
