/*
 * Encrypts and decrypts strings with AES in CBC mode with PKCS7 padding, turning the key and IV
 * strings into bytes with UTF-8 and carrying the ciphertext as Base64 text. Encrypt writes the
 * plaintext through a StreamWriter into an encrypting CryptoStream over a MemoryStream. Decrypt
 * reverses this: it Base64-decodes the input and reads it back through a decrypting CryptoStream.
 * Both methods reject null or empty arguments before any cryptographic work, and both log any
 * failure through AgentLogger before rethrowing it. A round trip needs the same key and IV in both
 * calls.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DotNetAgent.Util
{
    public class AES
    {
        /// <summary>
        /// The key must encode to 16, 24 or 32 UTF-8 bytes and the IV to 16 bytes. With any other
        /// length, the provider throws when Key or IV is set, and the catch below logs that
        /// exception.
        /// </summary>
        public static string Encrypt(string originalStr, string key, string InitializationVector)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("No Key For Encryption");
            }
            if (string.IsNullOrEmpty(originalStr))
            {
                throw new ArgumentNullException("No String For Encryption");
            }
            if (string.IsNullOrEmpty(InitializationVector))
            {
                throw new ArgumentNullException("No InitializationVector For Encryption");
            }

            try
            {
                using (AesCryptoServiceProvider AesCipher = new AesCryptoServiceProvider())
                {
                    AesCipher.Key = Encoding.UTF8.GetBytes(key);
                    AesCipher.IV = Encoding.UTF8.GetBytes(InitializationVector);
                    AesCipher.Padding = PaddingMode.PKCS7;
                    AesCipher.Mode = CipherMode.CBC;
                    ICryptoTransform cryptoTransform = AesCipher.CreateEncryptor();
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                        {
                            // The writer and the CryptoStream must be disposed before ToArray
                            // runs, because disposal flushes the final padded block. ToArray still
                            // works after the MemoryStream has been closed by that disposal.
                            using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                            {
                                streamWriter.Write(originalStr);
                            }
                        }
                        return Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown after logging, so callers such as IsProbablyEncrypted
                // still see the failure.
                AgentLogger.Instance.Log.Error($"CryptoUtil - AES Encrypt :: error Message - {ex.Message} :: Full Error - {ex}");
                throw ex;
            }

        }

        public static string Decrypt(string encryptStr, string key, string IV)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("No Key For Decryption");
            }
            if (string.IsNullOrEmpty(encryptStr))
            {
                throw new ArgumentNullException("No String For Decryption");
            }
            if (string.IsNullOrEmpty(IV))
            {
                throw new ArgumentNullException("No IV For Decryption");
            }

            try
            {
                using (AesCryptoServiceProvider AesCipher = new AesCryptoServiceProvider())
                {
                    // Input that is not valid Base64 throws FormatException here, inside the try,
                    // so it is logged like other failures.
                    byte[] buffer = Convert.FromBase64String(encryptStr);
                    AesCipher.Key = Encoding.UTF8.GetBytes(key);
                    AesCipher.Padding = PaddingMode.PKCS7;
                    AesCipher.Mode = CipherMode.CBC;
                    AesCipher.IV = Encoding.UTF8.GetBytes(IV);
                    ICryptoTransform cryptoTransform = AesCipher.CreateDecryptor();
                    using (MemoryStream memoryStream = new MemoryStream(buffer, 0, buffer.Length))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
                        {
                            using (StreamReader streamReader = new StreamReader(cryptoStream))
                            {
                                // A wrong key or IV, or corrupted ciphertext, typically surfaces
                                // here as a CryptographicException on the padding check.
                                return streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.Error($"CryptoUtil - AES Decrypt :: error Message - {ex.Message} :: Full Error - {ex}");
                throw ex;
            }

        }
    }
}
