using System;
using System.Text;
using System.Security.Cryptography;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using HealthMonitor.Constants;

namespace HealthMonitor.TestBehaviourModel
{
    #region DES Encryption behaviour

    /// <summary>
    /// Defines a Data encryption standard behaviour.
    /// </summary>
    [Type(TestCaseConstants.DES)]
    public class DESBehaviour : EncryptionBehaviour
    {
        /// <summary>
        /// Parametrized contructor.
        /// </summary>
        /// <param name="behaviourName">The name of the behaviour.</param>
        /// <param name="encoder">The encoder for encryption.</param>
        /// <param name="encryptionKey">The encryption key.</param>
        /// <param name="isEncryption">True to encrypt, false to decrypt.</param>
        public DESBehaviour(string behaviourName,
            Encoding encoder,
            string encryptionKey,
            bool isEncryption = true) :
            base(behaviourName, encoder, encryptionKey, isEncryption)
        {
        }

        /// <summary>
        /// Returns the DES transformer object.
        /// </summary>
        /// 
        /// <returns>The transformer object.</returns>
        public override ICryptoTransform GetTransform()
        {
            ICryptoTransform transformer = null;

            try
            {
                // Create a service provider.
                DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
                // DES accepts only an 8-byte key, so the encoded key must be exactly 8 bytes. For
                // example, "ABCDEFGH" in ASCII or a 4-character key in UTF-16 works, but "ABC"
                // does not.
                byte[] keyBytes = this.Encoder.GetBytes(this.EncryptionKey);

                // Reads the field set by the constructor; IsEncryption returns the same value.
                if (this.isEncryption)
                {
                    transformer = provider.CreateEncryptor(keyBytes, keyBytes);
                }
                else
                {
                    transformer = provider.CreateDecryptor(keyBytes, keyBytes);
                }
            }
            catch (Exception)
            {
                // Any failure yields null instead of an exception, so callers must check for null.
                // Failures include a wrong key length, a known weak key, or a null key or encoder.
                transformer = null;
            }

            // Return transformer.
            return transformer;
        }
    }

    #endregion
}
