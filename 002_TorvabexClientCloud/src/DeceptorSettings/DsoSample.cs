/*
 * Describes one sample file of a deceptor: file and product names, versions, three hash strings,
 * signing-certificate details, a store ID, a URI string to block, and string arrays of block and
 * allow entries.
 */
using System;

namespace Torvabex.Client.Cloud.DeceptorSettings
{
    [Serializable]
    public class DsoSample
    {
        /// <summary>
        /// IsRevoked and IsInstaller hold text rather than bool, and DateAdded is an unparsed
        /// string too.
        /// </summary>
        public string IsRevoked { get; set; }
        public string FileName { get; set; }

        public string IsInstaller { get; set; }
        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string FileVersion { get; set; }
        public string HashMD5 { get; set; }
        public string HashSHA1 { get; set; }
        public string HashSHA256 { get; set; }

        public string DigitalCertThumbprint { get; set; }

        public string DigitalCertIssuer { get; set; }

        public string DigitalCertIssuedTo { get; set; }

        public string SourceIndex { get; set; }

        public string DateAdded { get; set; }
        public string StoreId { get; set; }
        public string UriToBlock { get; set; }

        public string[] AvBlockList { get; set; }
        public string[] AvAllowList { get; set; }
    }
}
