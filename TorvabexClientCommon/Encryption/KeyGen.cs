using System.Security.Cryptography;
using System.Text;

namespace Torvabex.Client.Common.Encryption
{
    /// <summary>
    /// Derives the session key of a local channel; both ends derive the same key from the same base key and instance id.
    /// </summary>
    public static class KeyGen
    {
        public static AESKeyParams GetClientSessionKey(string baseKey, Guid instanceId)
        {
            byte[] material = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(baseKey ?? string.Empty),
                instanceId.ToByteArray(), 10000, HashAlgorithmName.SHA256, 48);
            return new AESKeyParams(material[..16], material[16..]);
        }
    }
}
