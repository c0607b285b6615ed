/*
 * Checks the Rijndael and TripleDES cryptors in CBC mode with PKCS7 padding. Data encrypted under
 * a key must decrypt with the same key, whether the IV is given or made by the cryptor. Under
 * another key it must not come back.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RallaRia.Core.Crypto;
using Xunit;

namespace RallaRia.Core.Tests
{
    public class CryptoTests
    {
        /// <summary>
        /// The second value is the cipher's block size in bytes and sets the IV length.
        /// </summary>
        public static readonly object[][] Ciphers =
        {
            new object[] { "Rijndael", 16 },
            new object[] { "TripleDES", 8 },
        };

        private static JdCryptor Create(string cipher, byte[] iv, byte[] key)
        {
            if (cipher == "Rijndael")
            {
                return iv == null ? new JdRijndael(key, CipherMode.CBC, PaddingMode.PKCS7) : new JdRijndael(iv, key, CipherMode.CBC, PaddingMode.PKCS7);
            }
            return iv == null ? new JdTripleDES(key, CipherMode.CBC, PaddingMode.PKCS7) : new JdTripleDES(iv, key, CipherMode.CBC, PaddingMode.PKCS7);
        }

        [Theory]
        [MemberData(nameof(Ciphers))]
        public void DataRoundTripsOnlyWithTheSameKey(string cipher, int blockSize)
        {
            // A 24-byte key fits both ciphers: 192-bit AES and three-key TripleDES.
            byte[] key = Enumerable.Range(1, 24).Select(i => (byte)i).ToArray();
            byte[] otherKey = Enumerable.Range(101, 24).Select(i => (byte)i).ToArray();
            byte[] iv = new byte[blockSize];
            byte[] plain = Encoding.UTF8.GetBytes("a secret that spans more than one block");

            using (JdCryptor given = Create(cipher, iv, key))
            using (JdCryptor generated = Create(cipher, null, key))
            using (JdCryptor other = Create(cipher, iv, otherKey))
            {
                byte[] encrypted = given.Encrypt(plain);
                // Only the first plain.Length bytes are compared, because padding lengthens the
                // ciphertext to whole blocks.
                Assert.NotEqual(plain, encrypted.Take(plain.Length));
                Assert.Equal(plain, given.Decrypt(encrypted));
                // With a generated IV, the same object must both encrypt and decrypt.
                Assert.Equal(plain, generated.Decrypt(generated.Encrypt(plain)));

                // A wrong key may throw on bad padding or return other bytes. Either way the test
                // passes, and a null result also differs from plain.
                byte[] wrong = null;
                try
                {
                    wrong = other.Decrypt(encrypted);
                }
                catch (CryptographicException)
                {
                }
                Assert.NotEqual(plain, wrong);
            }
        }
    }
}
