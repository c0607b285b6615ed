using System.Security.Cryptography;

namespace RallaRia.Core.Crypto
{
    /// <summary>
    /// Triple DES has an 8-byte block, so a supplied IV must be 8 bytes and a generated one will
    /// be. The key must be 16 or 24 bytes, the two-key and three-key forms of the cipher.
    /// </summary>
    public class JdTripleDES : JdCryptor
    {
        /// <summary>
        /// Creates a new instance of JdTripleDES with a key, a cipher block mode and some padding.
        /// The initialization vector will be randomly generated.
        /// </summary>
        /// <param name="key">Key used for cipher-block</param>
        /// <param name="cipherMode">The cipher-block mode to use</param>
        /// <param name="paddingMode">The cipher-block padding mode to use</param>
        public JdTripleDES(byte[] key, CipherMode cipherMode, PaddingMode paddingMode)
            : base(key, cipherMode, paddingMode, TripleDES.Create())
        {
        }

        /// <summary>
        /// Creates a new instance of JdTripleDES with an initialization vector, a key, a cipher block mode and some padding.
        /// </summary>
        /// <param name="iv">Intialization vector. Must be the same as block size of cipher-block mode you are using</param>
        /// <param name="key">Key used for cipher-block</param>
        /// <param name="cipherMode">The cipher-block mode to use</param>
        /// <param name="paddingMode">The cipher-block padding mode to use</param>
        public JdTripleDES(byte[] iv, byte[] key, CipherMode cipherMode, PaddingMode paddingMode)
            : base(iv, key, cipherMode, paddingMode, TripleDES.Create())
        {
        }
    }
}
