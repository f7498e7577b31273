using System.IO.Compression;
using System.Text;

namespace Torvabex.Client.Common.DHQ
{
    /// <summary>Inflates compressed text sent by the agent.</summary>
    public static class CompressionExtensions
    {
        /// <summary>Base64 of raw-deflate-compressed UTF-8 text, back to the text.</summary>
        public static string DecompressDeflate(this string text)
        {
            using var input = new MemoryStream(Convert.FromBase64String(text));
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var reader = new StreamReader(deflate, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
