using System;
using System.IO;
using System.Security.Cryptography;

namespace RallaRia.Core.Crypto
{
    /// <summary>
    /// Wraps one SymmetricAlgorithm and keeps the key and IV only as ProtectedMemory-encrypted
    /// copies. Each Encrypt or Decrypt call decrypts them and builds a new transform, so one
    /// instance can serve any number of calls with the same key and IV.
    /// </summary>
    public abstract class JdCryptor : IDisposable, ICryptor
    {
        #region Fields (6) 

        private bool _disposed;
        private byte[] _iv;
        private byte[] _key;
        private int _ivLen;
        private int _keyLen;
        private SymmetricAlgorithm _algorithm;

        #endregion Fields 

        #region Constructors (3) 

        /// <summary>
        /// A parameterized constructor to create a new JdCryptor instance with
        /// an initialization vector, a key, a cipher-block mode, and some padding
        /// </summary>
        /// <param name="iv">initialization vector</param>
        /// <param name="key">encryption/decryption key</param>
        /// <param name="cipherMode">cipher-block mode</param>
        /// <param name="paddingMode">padding mode</param>
        /// <param name="algorithm">The symmetric algorithm to use</param>
        protected JdCryptor(byte[] iv, byte[] key, CipherMode cipherMode, PaddingMode paddingMode, SymmetricAlgorithm algorithm)
        {
            Initialize(iv, key, cipherMode, paddingMode, algorithm);
        }

        /// <summary>
        /// A parameterized constructor to create a new JdCryptor instance with
        /// a key, a cipher-block mode, and some padding. The initialization vector
        /// will be randomly generated.
        /// </summary>
        /// <param name="key">encryption/decryption key</param>
        /// <param name="cipherMode">cipher-block mode</param>
        /// <param name="paddingMode">padding mode</param>
        /// <param name="algorithm">The symmetric algorithm to use</param>
        protected JdCryptor(byte[] key, CipherMode cipherMode, PaddingMode paddingMode, SymmetricAlgorithm algorithm)
        {
            // generate an initialization vector for Cipher Block modes.
            // NOTE:  ECB mode doesn't use an initialization vector
            algorithm.GenerateIV();
            // The IV is read back from the algorithm after GenerateIV, so its length is the
            // algorithm's default block size. The IV is generated even for ECB, which ignores it.
            Initialize(algorithm.IV, key, cipherMode, paddingMode, algorithm);
        }

        /// <summary>
        /// A finalizer to dispose of global resources (initialization vector and key byte arrays)
        /// </summary>
        ~JdCryptor()
        {
            // The finalizer passes false, so the protected key and IV arrays are not zeroed on
            // this path. Only an explicit Dispose clears them.
            Dispose(false);
        }

        #endregion Constructors 

        #region Properties (2) 

        /// <summary>
        /// Mode and Padding have no backing fields; they read and write the wrapped algorithm. That
        /// is why _algorithm must be set before either is assigned.
        /// </summary>
        public CipherMode Mode
        {
            get { return _algorithm.Mode; }
            protected set { _algorithm.Mode = value; }
        }

        public PaddingMode Padding
        {
            get { return _algorithm.Padding; }
            protected set { _algorithm.Padding = value; }
        }

        #endregion Properties 

        #region Methods (5) 

        // Public Methods (3) 

        /// <summary>
        /// Encrypt a given plaintext string with a key.
        /// </summary>
        /// <param name="input">key-sized plaintext data</param>
        /// <returns>Encrypted data</returns>
        public byte[] Encrypt(byte[] input)
        {
            // Key and IV are passed explicitly, because Initialize never assigns the algorithm's
            // own Key property.
            return Transform(input, _algorithm.CreateEncryptor(Key, IV));
        }

        /// <summary>
        /// Decrypt a given ciphertext string.
        /// </summary>
        /// <param name="input">Encrypted key-sized Ciphertext data</param>
        /// <returns>Decrypted data</returns>
        public byte[] Decrypt(byte[] input)
        {
            return Transform(input, _algorithm.CreateDecryptor(Key, IV));
        }

        /// <summary>
        /// Dispose of the underlying resources
        /// </summary>
        /// <remarks>
        /// This allows <see cref="JdCryptor"/> to follow 
        /// the disposable pattern
        /// </remarks>
        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already done everything the finalizer would, so the finalizer is
            // skipped.
            GC.SuppressFinalize(this);
        }

        // Private Accessors (2) 

        private byte[] IV
        {
            // The stored array is padded to a multiple of 16, so the original length is needed to
            // cut the decrypted copy back. A 24-byte key is stored in 32 bytes and returned as 24.
            get { return MemoryProtector.Decrypt(_iv, _ivLen); }
            set
            {
                // The length is recorded before encrypting, because the array kept afterwards is
                // the padded one.
                _ivLen = value.Length;
                _iv = MemoryProtector.Encrypt(value);
            }
        }

        private byte[] Key
        {
            get { return MemoryProtector.Decrypt(_key, _keyLen); }
            set
            {
                _keyLen = value.Length;
                _key = MemoryProtector.Encrypt(value);
            }
        }

        // Private Methods (3) 

        /// <summary>
        /// Initialize the JdCryptor instance
        /// </summary>
        /// <param name="iv">initialization vector</param>
        /// <param name="key">encryption/decryption key</param>
        /// <param name="cipherMode">cipher-block mode</param>
        /// <param name="paddingMode">padding mode</param>
        private void Initialize(byte[] iv, byte[] key, CipherMode cipherMode, PaddingMode paddingMode, SymmetricAlgorithm algorithm)
        {
            // Must come first, because the Mode and Padding setters below write straight to
            // _algorithm.
            _algorithm = algorithm;

            IV = iv;
            Key = key;
            Mode = cipherMode;
            Padding = paddingMode;
        }

        /// <summary>
        /// Perform the cryptography and return the results
        /// </summary>
        /// <param name="input">plain/cipher data to encrypt/decrypt</param>
        /// <param name="transform">
        /// The cryptotransformation object, created via the algorithm
        /// as either an encryptor or a decryptor.
        /// </param>
        /// <returns>encrypted/decrypted data</returns>
        private static byte[] Transform(byte[] input, ICryptoTransform transform)
        {
            // create a buffer to hold the results of
            // the encryption/decryption
            using (var ms = new MemoryStream())
            {
                // wrap the buffer stream in a crypto stream
                // cryptoStream will use the buffer & requested transform to encrypt/decrypt
                using (var cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                {
                    // "Write" the data to the buffer (through the cryptostream)
                    // performing encryption/decryption in the process
                    cs.Write(input, 0, input.Length);
                    // Pushes the last block, including any padding, into the MemoryStream before
                    // ToArray reads it; without it the final block would be missing. With PKCS7
                    // padding, a bad final block on decryption makes this throw
                    // CryptographicException.
                    cs.FlushFinalBlock();

                    // return the results from the buffer
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Dispose of the underlying resources.
        /// </summary>
        /// <param name="disposing">True is being disposed manually; otherwise false</param>
        private void Dispose(bool disposing)
        {
            // A second call returns here, so the algorithm is cleared only once.
            if (_disposed)
            {
                return;
            }

            // free our managed resources
            if (disposing)
            {
                // clean out sensitive data
                ClearData(_iv);
                // The arrays hold the protected bytes; zeroing them leaves nothing of the key or
                // IV in this object.
                ClearData(_key);

                // Only on the disposing path, since during finalization the algorithm object may
                // already have been finalized.
                _algorithm.Clear();
            }
            _disposed = true;
        }

        /// <summary>
        /// Clear the data that is passed in 
        /// </summary>
        /// <param name="data">A byte array of data to cleans</param>
        private static void ClearData(byte[] data)
        {
            if (data != null)
            {
                Array.Clear(data, 0, data.Length);
            }
        }

        #endregion Methods 
    }
}
