using System.Security.Cryptography;

namespace RallaRia.Core.Crypto
{
    /// <summary>
    /// Rijndael.Create() uses a 16-byte block by default, so a generated IV is 16 bytes and a
    /// supplied IV must be 16 bytes too. The key must be 16, 24 or 32 bytes.
    /// </summary>
    public class JdRijndael : JdCryptor
    {
        /// <summary>
        /// Creates a new instance of JdRijndael.
        /// </summary>
        /// <param name="key">Key used for cipher-block</param>
        /// <param name="cipherMode">The cipher-block mode to use</param>
        /// <param name="paddingMode">The cipher-block padding mode to use</param>
        public JdRijndael(byte[] key, CipherMode cipherMode, PaddingMode paddingMode)
            : base(key, cipherMode, paddingMode, Rijndael.Create())
        {
        }

        /// <summary>
        /// Creates a new instance of JdRijndael.
        /// </summary>
        /// <param name="iv">Intialization vector. Must be the same as block size of cipher-block mode you are using</param>
        /// <param name="key">Key used for cipher-block</param>
        /// <param name="cipherMode">The cipher-block mode to use</param>
        /// <param name="paddingMode">The cipher-block padding mode to use</param>
        public JdRijndael(byte[] iv, byte[] key, CipherMode cipherMode, PaddingMode paddingMode)
            : base(iv, key, cipherMode, paddingMode, Rijndael.Create())
        {
        }
    }
}
