/*
 * Holds the most recent software scan: when it started, why it ran, the exes found and the install
 * packages found.
 */
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Software;
using System;
using System.Collections.Generic;

namespace Torvabex.Client.Scans.Model.Software
{
    public class SoftwareScan
    {
        public DateTime LastScanStartTime { get; set; }
        public ScanReason LastScanReason { get; set; }
        public SoftwareScanResults InstalledExes { get; set; }
        public List<InstallPackage> InstallPackages { get; set; }
    }
}
