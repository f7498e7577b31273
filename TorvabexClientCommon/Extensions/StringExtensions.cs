using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace Torvabex.Client.Common.Extensions
{
    /// <summary>String helpers: show text in an external viewer, compress and decompress text.</summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Writes the text to a temp file (with the given extension) and opens it with the shell; the file is deleted when the
        /// viewer closes if <paramref name="closeAfter"/>. Any failure returns null.
        /// </summary>
        public static Process ShowExternal(this string text, bool closeAfter = true, string extension = null)
        {
            try
            {
                string fileName = Path.ChangeExtension(Path.GetTempFileName(), extension ?? "txt");
                File.WriteAllText(fileName, text);
                Process process = Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
                if (closeAfter && process != null)
                {
                    process.EnableRaisingEvents = true;
                    process.Exited += (s, e) => File.Delete(fileName);
                }

                return process;
            }
            catch
            {
                return null;
            }
        }

        public static Process ShowExternal(this string text, string extension) => ShowExternal(text, true, extension);

        /// <summary>GZip of the UTF-8 text, as base64.</summary>
        public static string Compress(this string text)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }

            return Convert.ToBase64String(output.ToArray());
        }

        public static string Decompress(this string text)
        {
            using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
