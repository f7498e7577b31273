using System.Security.Cryptography;
using System.Text;

namespace Torvabex.Client.Common.Encryption
{
    /// <summary>
    /// AES (CBC, PKCS7) helpers for strings, bytes and streams. A wrong key fails with a CryptographicException.
    /// </summary>
    public static class AESEncryption
    {
        private const string TestKeyLabel = "Torvabex.Client.Common.Encryption.TestKey";

        /// <summary>A fixed key for local files that need no secret, derived from a label.</summary>
        public static AESKeyParams GetTestEncryptionKey()
        {
            byte[] material = SHA512.HashData(Encoding.UTF8.GetBytes(TestKeyLabel));
            return new AESKeyParams(material[..16], material[16..48]);
        }

        public static byte[] EncryptStringToBytes(string plain, AESKeyParams key)
        {
            return EncryptBytes(Encoding.UTF8.GetBytes(plain), key);
        }

        public static string DecryptStringFromBytes(byte[] cipher, AESKeyParams key)
        {
            return Encoding.UTF8.GetString(DecryptBytes(cipher, key));
        }

        public static byte[] EncryptBytes(byte[] data, AESKeyParams key)
        {
            using Aes aes = Create(key);
            return aes.EncryptCbc(data, key.IV);
        }

        public static byte[] DecryptBytes(byte[] data, AESKeyParams key)
        {
            using Aes aes = Create(key);
            return aes.DecryptCbc(data, key.IV);
        }

        public static void EncryptBytesToStream(byte[] data, int count, AESKeyParams key, Stream target)
        {
            using Aes aes = Create(key);
            target.Write(aes.EncryptCbc(data.AsSpan(0, count), key.IV));
        }

        public static void EncryptStringToStream(string data, AESKeyParams key, Stream target)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            EncryptBytesToStream(bytes, bytes.Length, key, target);
        }

        private static Aes Create(AESKeyParams key)
        {
            Aes aes = Aes.Create();
            aes.Key = key.Key;
            return aes;
        }
    }
}
