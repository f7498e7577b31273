/*
 * Generic wrapper for a scan result: local id, expected download path, scan type and timing, with
 * the scan-specific data typed by TYPE.
 */
namespace Torvabex.Client.Scans.Model
{
    /// <summary>
    /// The scan summary
    /// </summary>
    public class ScanSummary<TYPE>
    {
        public string LocalID { get; set; }
        public string ExpectedDownloadPath { get; set; }
        public string ScanType { get; set; }
        public ScanInfo ScanInfo { get; set; }
        public TYPE SummaryData { get; set; }

    }
}
