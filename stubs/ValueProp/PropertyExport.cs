// The product's hidden key material is not in the tree; this stands in for it.
// Each key is read from a file on this machine, "<folder>/<ValuePropositions>.key", where the folder
// is the environment variable TORVABEX_VALUEPROP_DIR or, by default, "<CommonApplicationData>/Torvabex/KeyMaterial".
// A missing or short file is filled up with random bytes the first time a key is needed. No key is held in the code.
using System.Security.Cryptography;
using ValueProp;

namespace Torvabex.Client.Common.Encryption
{
    public static class PropertyExport
    {
        public const string FolderVariable = "TORVABEX_VALUEPROP_DIR";

        public static string KeyFolder => Environment.GetEnvironmentVariable(FolderVariable) is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torvabex", "KeyMaterial");

        /// <summary>The first <paramref name="length"/> bytes of the key file of <paramref name="which"/>.</summary>
        public static byte[] GetValueProp(ValuePropositions which, int length)
        {
            string path = Path.Combine(KeyFolder, $"{which}.key");
            Directory.CreateDirectory(KeyFolder);
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Opened exclusively, so two processes filling the same file agree on its bytes.
                    using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    var bytes = new byte[Math.Max(length, (int)file.Length)];
                    file.ReadExactly(bytes, 0, (int)file.Length);
                    if (file.Length < length)
                    {
                        RandomNumberGenerator.Fill(bytes.AsSpan((int)file.Length));
                        file.Write(bytes, (int)file.Length, length - (int)file.Length);
                    }

                    return bytes.AsSpan(0, length).ToArray();
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }
    }
}
