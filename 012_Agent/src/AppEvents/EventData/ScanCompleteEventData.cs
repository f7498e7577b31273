using Agent.Services;

using System;

namespace Agent.AppEvents.EventData
{
    /// <summary>
    /// Notifies all event listeners that a scan has completed and reports an indicator that
    /// shows that the scan has successfully completed.
    /// </summary>
    public class ScanCompleteEventData<SUMMARY_DATA_TYPE, SCAN_DATA_TYPE>
    {
        /// <summary>
        /// Needed to deserialize the event; the properties stay at their defaults until set.
        /// </summary>
        public ScanCompleteEventData() { }

        /// <param name="summary">Summary data related to the associated scan type.</param>
        /// <param name="scanData">Scan data related to the associated scan type</param>
        public ScanCompleteEventData(SUMMARY_DATA_TYPE summary, SCAN_DATA_TYPE scanData)
        {
            // Both values are stored as given; nothing is checked or copied.
            this.ScanSummary = summary;
            this.ScanData = scanData;
        }

        /// <summary>
        /// Gets/Sets a value that contains summary data related to the associated scan type.
        /// </summary>
        public SUMMARY_DATA_TYPE ScanSummary { get; set; }

        /// <summary>
        /// Gets/Sets a value that indicates the scan data for the associated scan type.
        /// </summary>
        public SCAN_DATA_TYPE ScanData { get; set; }
    }

    /// <summary>
    /// Notifies all event listeners that a scan has completed and reports an indicator that
    /// shows that the scan did not successfully complete.
    /// </summary>
    public class ScanCompletionErrorEventData
    {
        /// <summary>
        /// Needed to deserialize the event; ScanType then defaults to NoScans and Exception to
        /// null.
        /// </summary>
        public ScanCompletionErrorEventData() { }

        /// <param name="scanType">Scan types that failed to complete.</param>
        /// <param name="ex">The exception that was thrown if the scan failed to complete.</param>
        public ScanCompletionErrorEventData(ActiveScanTypeFlags scanType, Exception ex)
        {
            // The flags may combine several scan types, because the failure covers every scan that
            // was running.
            this.ScanType = scanType;
            this.Exception = ex;
        }

        /// <summary>
        /// Gets/Sets a value that contains any exception that was thrown while attempting to complete the scan.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Gets/Sets a value that indicates the possibly ORed together scan types that were running
        /// at the time when the exception was thrown.
        /// </summary>
        public ActiveScanTypeFlags ScanType { get; set; }
    }
}
