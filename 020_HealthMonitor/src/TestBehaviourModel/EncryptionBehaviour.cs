using System;
using System.Text;
using System.Security.Cryptography;
using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;
using HealthMonitor.Constants;

namespace HealthMonitor.TestBehaviourModel
{
    #region Encryption behaviour

    /// <summary>
    /// Defines a base behaviour for implementing encryption behaviour.
    /// </summary>
    [Type(TestCaseConstants.ENCRYPTION)]
    public abstract class EncryptionBehaviour : BaseTestCaseBehaviour
    {
        /// <summary>
        /// The encoder for encryption.
        /// </summary>
        protected Encoding encoder;

        /// <summary>
        /// The encryption key.
        /// </summary>
        protected string encryptionKey; 

        /// <summary>
        /// Specifies if the behaviour is encrypt or decrypt.
        /// </summary>
        protected bool isEncryption;

        /// <summary>
        /// Returns the cryptography transformer.
        /// </summary>
        /// 
        /// <returns>The transformer object.</returns>
        public abstract ICryptoTransform GetTransform();

        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// <param name="behaviourName">The name of the behaviour.</param>
        /// <param name="encoder">The encoder for encryption.</param>
        /// <param name="encryptionKey">The encryption key.</param>
        /// <param name="isEncryption">True to encrypt, false to decrypt.</param>
        public EncryptionBehaviour(string behaviourName,
            Encoding encoder,
            string encryptionKey, 
            bool isEncryption = true)
            : base(behaviourName)
        {
            // Values are stored as given. A null encoder or key is not rejected here and only
            // shows up when a subclass encodes the key in GetTransform; DESBehaviour catches it
            // and returns null.
            this.encryptionKey = encryptionKey;
            this.encoder = encoder;
            // Subclasses choose an encryptor when this is true and a decryptor when false.
            // DESBehaviour reads this protected field directly rather than the IsEncryption
            // property.
            this.isEncryption = isEncryption;
        }

        /// <summary>
        /// The encoder for encryption.
        /// </summary>
        public Encoding Encoder
        {
            // Read-only, so the encoder cannot be swapped after construction.
            get
            {
                return this.encoder;
            }
        }

        /// <summary>
        /// The encryption key.
        /// </summary>
        public string EncryptionKey
        {
            get
            {
                return this.encryptionKey;
            }
        }

        /// <summary>
        /// Specifies if the behaviour is encrypt or decrypt.
        /// </summary>
        public bool IsEncryption
        {
            get
            {
                return this.isEncryption;
            }
        }
    }

    #endregion
}
