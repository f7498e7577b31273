namespace Torvabex.Client.Cloud.AOData
{
    /// <summary>
    /// One downloadable file for a software entry, such as an icon. The type, map type and category
    /// each have an int ID with a matching name string. ResourceFileID itself is a string. Culture
    /// names the language variant the file serves.
    /// </summary>
    public class AOSoftwareResourceFile
    {
        /// <summary>
        /// The ID of the resource file in the database.
        /// </summary>
        public string ResourceFileID { get; set; }

        /// <summary>
        /// The source index of the resource file.
        /// </summary>
        public string ResourceFileSource { get; set; }

        /// <summary>
        /// The download URI for the resource file.
        /// </summary>
        public string DownloadURI { get; set; }

        /// <summary>
        /// The description of the file.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The resource file type ID.
        /// </summary>
        public int ResourceFileTypeID { get; set; }

        /// <summary>
        /// The resource file type name.
        /// </summary>
        public string ResourceFileTypeName { get; set; }

        /// <summary>
        /// The resource mapping name ID.
        /// </summary>
        public int ResourceFileMapTypeID { get; set; }

        /// <summary>
        /// Name of the resource file mapping type.
        /// </summary>
        public string ResourceFileMapTypeName { get; set; }

        /// <summary>
        /// Category ID of the mapping type.
        /// </summary>
        public int ResourceFileMapTypeCategoryID { get; set; }

        /// <summary>
        /// Category of the mapping type.
        /// </summary>
        public string ResourceFileMapTypeCategoryName { get; set; }

        /// <summary>
        /// The culture associated to the resource file.
        /// </summary>
        public string Culture { get; set; }
    }
}
