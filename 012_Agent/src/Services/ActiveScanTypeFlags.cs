using System;

namespace Agent.Services
{
    /// <summary>
    /// Indicates what type(s) of scans are currently running.
    /// </summary>
    [Flags]
    public enum ActiveScanTypeFlags
    {
        /// <summary>
        /// Each type is its own bit, so several running scans can be OR'ed into one value; zero
        /// means none.
        /// </summary>
        NoScans = 0,                    // XPlat: no
        /// <summary>
        /// A bit of its own, not the union of the others, so testing for it does not cover the
        /// other types.
        /// </summary>
        AllScans = 1,                   // XPlat: no
        SoftwareScan = 2,               // XPlat: yes
        HardwareScan = 4,               // XPlat: no
        SystemOptimizationScan = 8,     // XPlat: no
        NetworkScan = 16,               // XPlat: yes
        PNPPScan = 32,                  // XPlat: no
        FileCleanUpScan = 64,           // XPlat: no
        PrinterScan = 128               // XPlat: no
    }
}
