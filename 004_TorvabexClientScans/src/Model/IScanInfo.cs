/*
 * Describes one scan run: its reason, a local identifier and its start and stop times.
 */
using System;

namespace Torvabex.Client.Scans.Model
{
    public interface IScanInfo
    {
        string ScanReason { get; set; }
        string LocalId { get; set; }
        DateTime StartTime { get; set; }
        DateTime StopTime { get; set; }

        /// <summary>
        /// Duration has its own setter, so it is not computed from StartTime and StopTime here.
        /// </summary>
        TimeSpan Duration { get; set; }
    }
}
