/*
 * Install record nested in ApplicationEvent, with its own UUID, product id, channel, version and
 * license fields; InstallDateUtc is nullable, so an unknown install date stays null.
 */
using System;

namespace Elsavex.Front.SDK.Model
{
    public class MeltaTiaInstallData
    {
        public string UUID { get; set; }
        public string LicenseStatus { get; set; }
        public bool IsRunning { get; set; }
        public string LicenseTier { get; set; }
        public int ProductID { get; set; }
        public string Channel { get; set; }
        public DateTime? InstallDateUtc { get; set; }
        public string AppVersion { get; set; }
    }
}
