using Torvabex.Client.Scans.Software;

namespace Torvabex.Client.Scans.Model
{
    /// <summary>
    /// Scan metadata for a software scan, adding whether it was a full or basic scan.
    /// </summary>
    public class SoftwareScanInfo : ScanInfo
    {
        /// <summary>
        /// Defines whether the Software scan did a full RFSscan, or a basic scan
        /// </summary>
        public SoftwareScanTypes SoftwareScanType { get; set; }
    }
}
