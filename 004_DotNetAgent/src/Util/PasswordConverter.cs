using System;
using System.Security.Cryptography;
using System.Text;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Password encryption over AES. The callers hand in a licence or security key of any length
    /// and usually an empty IV, so the 32-byte AES key is taken from the SHA-256 of the key and an
    /// empty IV from its MD5, both as hex text (AES uses the UTF-8 bytes of the strings).
    /// </summary>
    public static class PasswordConverter
    {
        /// <summary>
        /// Key of the one-argument pair, which PwdUtil uses without a licence key.
        /// </summary>
        private const string DEFAULT_KEY = "DotNetAgent.PasswordUtility";

        public static string EncryptPassword(string password)
        {
            return EncryptPasswordAES(password, DEFAULT_KEY, string.Empty);
        }

        public static string DecryptPassword(string encryptedPassword)
        {
            return DecryptPasswordAES(encryptedPassword, DEFAULT_KEY, string.Empty);
        }

        public static string EncryptPasswordAES(string password, string key, string iv)
        {
            return AES.Encrypt(password, DeriveKey(key), DeriveIV(key, iv));
        }

        /// <summary>
        /// Throws on a text that was not encrypted with this key (not Base64, or bad padding),
        /// which callers take as a password still in plain text.
        /// </summary>
        public static string DecryptPasswordAES(string encryptedPassword, string key, string iv)
        {
            return AES.Decrypt(encryptedPassword, DeriveKey(key), DeriveIV(key, iv));
        }

        private static string DeriveKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("No Key For Encryption");
            }
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Substring(0, 32);
            }
        }

        private static string DeriveIV(string key, string iv)
        {
            if (!string.IsNullOrEmpty(iv))
            {
                return iv;
            }
            using (MD5 md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(key))).Substring(0, 16);
            }
        }

        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
