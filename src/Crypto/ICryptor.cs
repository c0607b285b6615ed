namespace RallaRia.Core.Crypto
{
    /// <summary>
    /// Encrypts and decrypts byte arrays.
    /// </summary>
    public interface ICryptor
    {
        byte[] Encrypt(byte[] input);

        byte[] Decrypt(byte[] input);
    }
}
