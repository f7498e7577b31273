/*
 * Holds bit flags that select software scans; every nonzero value is a power of two, so scans
 * combine, for example Quick|Full equals 6.
 */
using System;

namespace Torvabex.Client.Scans.Software
{
    [Flags]
    public enum SoftwareScanTypes
    {
        NoScans = 0,
        AllSoftwareScans = 1,
        SoftwareQuickScan = 2,
        SoftwareFullScan = 4,
        SoftwareExtendedScan = 8,
        SoftwareCombinedScan = 16,
        SoftwarePackageScan = 32,
        SoftwareAllScans = 64,
    }
}
