using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Torvabex.Client.DB
{
    /// <summary>
    /// A value stored as gzip-compressed JSON, tagged with the name of the collection it is kept
    /// in, so large settings take little room in the database.
    /// </summary>
    public class CompressedRecord
    {
        public CompressedRecord()
        {
        }

        public CompressedRecord(object value, string name)
        {
            Name = name;
            Value = Compress(JsonConvert.SerializeObject(value));
        }

        public string Name { get; set; }
        public byte[] Value { get; set; }

        public T GetOriginalValue<T>()
        {
            return JsonConvert.DeserializeObject<T>(Decompress(Value));
        }

        private static byte[] Compress(string text)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }

        private static string Decompress(byte[] data)
        {
            using (var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var reader = new StreamReader(input, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
