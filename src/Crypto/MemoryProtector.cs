using System;
using System.Security.Cryptography;

namespace RallaRia.Core.Crypto
{
    /// <summary>
    /// Thin wrapper over ProtectedMemory with SameProcess scope, so a buffer protected here can be
    /// unprotected only by this process. Protected buffers are padded to a multiple of 16 and do
    /// not record the clear length, so callers must keep it.
    /// </summary>
    public static class MemoryProtector
    {
        #region Methods 

        public static byte[] Encrypt(byte[] clearData)
        {
            byte[] bytes;
            // The returned array is a new, padded copy. The caller's clearData array is left as it
            // was, still in the clear.
            SetData(clearData, out bytes);
            return bytes;
        }

        /// <summary>
        /// clearDataLen must be the length originally passed to Encrypt, because the protected
        /// array only tells its padded length.
        /// </summary>
        public static byte[] Decrypt(byte[] encryptedData, int clearDataLen)
        {
            return GetData(encryptedData, clearDataLen);
        }

        #endregion Methods 

        #region Private 

        /// <summary>
        /// GetData - Unprotects the encrypted memory space, copies it
        /// to a byte array of the original length and re-protects
        /// the original memory space. Returns the unprotected memory.
        /// </summary>
        /// <param name="encryptedData">byte array containing encrypted memory source</param>
        /// <param name="clearDataLen">Length of the original clear data</param>
        /// <returns>byte array containing unprotected memory</returns>
        private static byte[] GetData(byte[] encryptedData, int clearDataLen)
        {
            // gain control of the encrypted memory space
            // need to access the same memory space in SameProcess
            // since we encrypted it in the same process
            ProtectedMemory.Unprotect(encryptedData, MemoryProtectionScope.SameProcess);
            // Unprotect decrypts encryptedData in place. The finally block re-protects it even
            // when the copy throws, so the caller's stored array is not left readable.
            byte[] clearData;
            try
            {
                // encryptedData length is a multiple of 16
                // data is constant length of what we need
                clearData = new byte[clearDataLen];

                // copy the decrypted data to the byte array
                Buffer.BlockCopy(encryptedData, 0, clearData, 0, clearData.Length);
            }
            finally
            {
                // re-protect the memory space
                ProtectedMemory.Protect(encryptedData, MemoryProtectionScope.SameProcess);
            }
            return clearData; //clearData has original length
        }

        /// <summary>
        /// SetData - Accepts a byte[], encrypts it, and
        /// returns the encrypted memory as an byte[].
        /// </summary>
        /// <param name="clearData">the unencrypted memory we want to protect</param>
        /// <param name="encryptedData">byte array reference that will hold the encrypted memory</param>
        private static void SetData(byte[] clearData, out byte[] encryptedData)
        {
            // Rounds up to the next multiple of 16, as ProtectedMemory requires: 20 bytes become
            // 32, and 16 stay 16. The padding bytes stay zero.
            int clearDataLen = clearData.Length;

            // Data array doesn't need to have a length multiple of 16.
            // CLR may throw a ArgumentException when you attempt to write
            // out of bounds. Just check if array length is multiple of 16,
            // add a multiple of the difference of the original length
            // of the data array and the new length
            encryptedData = clearDataLen % 16 == 0 ?
                new byte[clearDataLen] : new byte[clearDataLen + (16 - clearDataLen % 16)];

            // copy data to the encryptedData byte array
            // do this before the ProtectedMemory to save time;
            // since Windows can swap out memory pages, if we
            // copy after securing the memory page there could
            // be a window which allows an bad process the chance
            // to retrieve the memory before we encrypt it
            Buffer.BlockCopy(clearData, 0, encryptedData, 0, clearDataLen);

            // encrypt the new buffer
            ProtectedMemory.Protect(encryptedData, MemoryProtectionScope.SameProcess);
        }

        #endregion Private 
    }
}
