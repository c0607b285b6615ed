// Stand-in for System.Security.Cryptography.ProtectedMemory and MemoryProtectionScope from the
// framework's System.Security.dll. Under Mono on Linux the framework's ProtectedMemory throws
// PlatformNotSupportedException, so MemoryProtector could not protect any key. This one encrypts
// the buffer in place with AES under a key made at random once per process, so only this process
// can undo it; Unprotect restores the bytes. Internal to RallaRia.Core.
namespace System.Security.Cryptography
{
    internal enum MemoryProtectionScope
    {
        SameProcess
    }

    internal static class ProtectedMemory
    {
        private const int BlockSize = 16;

        private static readonly Aes ProcessCipher = CreateProcessCipher();

        public static void Protect(byte[] userData, MemoryProtectionScope scope)
        {
            Transform(userData, ProcessCipher.CreateEncryptor());
        }

        public static void Unprotect(byte[] encryptedData, MemoryProtectionScope scope)
        {
            Transform(encryptedData, ProcessCipher.CreateDecryptor());
        }

        private static Aes CreateProcessCipher()
        {
            // Aes.Create makes a random key and IV.
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            return aes;
        }

        private static void Transform(byte[] data, ICryptoTransform transform)
        {
            if (data.Length % BlockSize != 0)
            {
                throw new ArgumentException("The length of the data must be a multiple of 16 bytes.");
            }
            using (transform)
            {
                byte[] result = transform.TransformFinalBlock(data, 0, data.Length);
                Buffer.BlockCopy(result, 0, data, 0, data.Length);
            }
        }
    }
}
