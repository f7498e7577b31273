/*
 * Pairs the scan's ScanInfo with the list of installed packages it found.
 */
using System.Collections.Generic;

using Torvabex.Client.Scans.Model;
using Torvabex.Client.Scans.Model.Software;

namespace Agent.AppEvents.EventData
{
    public class SoftwarePackageScanCompleteEventData
    {
        public ScanInfo ScanInfo { get; set; }

        public List<InstallPackage> InstalledPackages { get; set; }
    }
}
