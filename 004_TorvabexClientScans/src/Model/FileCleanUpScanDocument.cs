/*
 * Carries the results of a file cleanup scan: overall totals, one IFileCleanUpInfo per cleanup
 * category, the hibernation file size, scan timing, and identity fields for the machine and the
 * stored record. Each interface-typed property carries ConcreteJsonConverter, so Newtonsoft.Json
 * can read it back as FileCleanUpInfo or ScanInfo. Writing goes through the serializer's normal
 * path.
 */
using Torvabex.Client.Scans.Helpers;

using System;
namespace Torvabex.Client.Scans.Model
{
    [Serializable]
    public class FileCleanUpScanDocument : IFileCleanUpScanDocument, IUserIdentifiableDocument, IAzureDocument
    {
        public int TotalFileCount { get; set; }
        public long TotalCleanUpSize { get; set; }
        public bool IsLaptop { get; set; }

        /// <summary>
        /// The converter deserializes this token as FileCleanUpInfo and returns it for the
        /// interface-typed property. Without the attribute, reading fails because an interface
        /// cannot be instantiated. Each category below works the same way.
        /// </summary>
        [Newtonsoft.Json.JsonConverter( typeof( ConcreteJsonConverter<FileCleanUpInfo>))]
        public IFileCleanUpInfo WindowsTempFiles { get; set; }

        [Newtonsoft.Json.JsonConverter( typeof( ConcreteJsonConverter<FileCleanUpInfo>))]
        public IFileCleanUpInfo ApplicationTempFiles { get; set; }

        [Newtonsoft.Json.JsonConverter( typeof( ConcreteJsonConverter<FileCleanUpInfo>))]
        public IFileCleanUpInfo DownloadedFiles { get; set; }

        [Newtonsoft.Json.JsonConverter( typeof( ConcreteJsonConverter<FileCleanUpInfo>))]
        public IFileCleanUpInfo GoogleFiles { get; set; }

        [Newtonsoft.Json.JsonConverter( typeof( ConcreteJsonConverter<FileCleanUpInfo>))]
        public IFileCleanUpInfo EdgeFiles { get; set; }

        [Newtonsoft.Json.JsonConverter( typeof( ConcreteJsonConverter<FileCleanUpInfo>))]
        public IFileCleanUpInfo Thumbnails { get; set; }

        [Newtonsoft.Json.JsonConverter( typeof( ConcreteJsonConverter<FileCleanUpInfo>))]
        public IFileCleanUpInfo RecycleBin { get; set; }

        [Newtonsoft.Json.JsonConverter( typeof( ConcreteJsonConverter<FileCleanUpInfo>))]
        public IFileCleanUpInfo TemporaryInternetFiles { get; set; }

        /// <summary>
        /// The value is read back as ScanInfo. Any extra members that another IScanInfo
        /// implementation wrote out are ignored on reload, because Newtonsoft.Json skips unknown
        /// JSON properties by default.
        /// </summary>
        [Newtonsoft.Json.JsonConverter( typeof( ConcreteJsonConverter<ScanInfo>))]
        public IScanInfo ScanInfo { get; set; }

        public long HibernationFileSize { get; set; }

        #region Document Boilerplate

        public string RegistrationKey { get; set; }

        public string UUID { get; set; }

        public string DHQCulture { get; set; }
        public string AppVersion { get; set; }
        public string IP { get; set; }
        public string DocumentType { get; set; }

        /// <summary>
        /// Newtonsoft.Json writes property names unchanged by default, so these appear in the JSON
        /// exactly as spelled, including the lowercase and leading underscores.
        /// </summary>
        public string id { get; set; }
        public string _rid { get; set; }
        public string _self { get; set; }
        public string _etag { get; set; }
        public string _attachments { get; set; }
        public string _ts { get; set; }
        public int ProductId { get; set; }

        #endregion Document Boilerplate

    }
}
