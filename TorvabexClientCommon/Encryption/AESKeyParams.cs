namespace Torvabex.Client.Common.Encryption
{
    /// <summary>AES-256 key and IV pair used by every encrypted channel and file.</summary>
    public class AESKeyParams
    {
        public AESKeyParams(byte[] iv, byte[] key)
        {
            IV = iv;
            Key = key;
        }

        public byte[] Key { get; }
        public byte[] IV { get; }
    }
}
