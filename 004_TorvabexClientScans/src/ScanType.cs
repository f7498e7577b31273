/*
 * Lists the scan kinds; Unknown is first and therefore the enum's default zero value.
 */
namespace Torvabex.Client.Scans {
  public enum ScanType {
    Unknown,
    FileCleanUpScan,
    NetworkScan,
    SystemOptimizationScan,
    SoftwarePackageScan,
    SoftwareQuickScan,
    SoftwareFullScan,
    SoftwareExtendedScan,
    SoftwareScan,
    JitTriggerScan,
    HardwareScan,
    MachineResourceScan,
    DeceptorScan
  }
}
