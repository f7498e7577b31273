namespace Torvabex.Client.Scans.Model.Software
{
    /// <summary>
    /// An extra file that will be serialized an made accessible to DoNotShare, for example a logo
    /// </summary>
    public class ResourceFile
    {
        /// <summary>
        /// The ID, must be unique to the Scan Document.
        /// </summary>
        public string ResourceFileID { get; set; }

        /// <summary>
        /// The source: A local file, or a web link?
        /// </summary>
        public string ResourceFileSource { get; set; }  // The doc or local link

        /// <summary>
        /// A url where the file can be downloaded/accessed
        /// </summary>
        public string DownloadURI { get; set; }

        public string Description { get; set; }
        public int ResourceFileTypeID { get; set; }
        public string ResourceFileTypeName { get; set; }
        public int ResourceFileMapTypeID { get; set; }
        public string ResourceFileMapTypeName { get; set; }
        public int ResourceFileMapTypeCategoryID { get; set; }
        public string ResourceFileMapTypeCategoryName { get; set; }

        /// <summary>
        /// Culture name, for example "en-US".
        /// </summary>
        public string Culture { get; set; }//en-US

        public ResourceFile() { }
    }
}
