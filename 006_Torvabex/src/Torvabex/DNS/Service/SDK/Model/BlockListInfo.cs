/*
 * Describes one block list: its type, file name and source URL, compressed variants of both, a
 * local source, and whether it is enabled.
 */
namespace Torvabex.DNS.Service.SDK.Model
{
    public class BlockListInfo
    {
        public string Type { get; set; }

        public string FileName { get; set; }

        public string SourceUrl { get; set; }
        public bool Enabled { get; set; }

        public string LocalBlockSource { get; set; }

        public string CompressedFileName { get; set; }
        public string CompressedSourceUrl { get; set; }
     }
}
