/*
 * Lists the reasons a scan can be started; Undefined is first, so it is the default value.
 */
namespace Torvabex.Client.Scans.Helpers {
  public enum ScanReason {
    Undefined,
    Scheduled,
    Onboarding,
    DeceptorDetector,
    TestHarness,
    FirstRun,
    LicenseChange,
    NetworkChange,
    Uninstall,
    Update,
    UserRequest
  }
}
