/*
 * Install details for the installing event. ChannelID has an internal setter, so only code in this
 * assembly can assign it.
 */
using System;

namespace Agent.AppEvents.EventData
{
    public class SoftwareInstallingEventData
    {
        public int ProductID { get; set; }
        public string AppVersion { get; set; }
        public DateTime? InstallDateUtc { get; set; }
        public string ChannelID { get; internal set; }
        public string RegistrationKey { get; set; }
        public string UUID { get; set; }
        public string MachineID { get; set; }
        public string CommandLineArg { get; set; }
        public int OS { get; set; }
    }
}
