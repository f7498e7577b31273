/*
 * Describes one extra file tied to a deceptor: its name, MD5, SHA-1 and SHA-256 hashes,
 * signing-certificate details, version strings, and two string arrays of block and allow entries.
 */
using System;

namespace Torvabex.Client.Cloud.DeceptorSettings
{
    [Serializable]
    public class DsoAdditionalFile
    {
        /// <summary>
        /// Yes/no fields such as IsRevoked, IsAdditional and IsInstaller are kept as strings, not
        /// bool.
        /// </summary>
        public string IsRevoked { get; set; }
        public string FileName { get; set; }
        public string IsAdditional { get; set; }
        public string HashMD5 { get; set; }
        public string HashSHA1 { get; set; }

        public string HashSHA256 { get; set; }

        public string DigitalCertThumbprint { get; set; }

        public string DigitalCertIssuer { get; set; }

        public string DigitalCertIssuedTo { get; set; }
        public string SourceIndex { get; set; }

        public string IsInstaller { get; set; }
        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
        public string FileVersion { get; set; }

        public string[] AvBlockList { get; set; }
        public string[] AvAllowList { get; set; }
    }
}
