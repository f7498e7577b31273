/*
 * Uninstall details. It has both install and uninstall UTC dates, no command-line argument, and a
 * ChannelID that only this assembly can set.
 */
using System;

namespace Agent.AppEvents.EventData
{
    public class SoftwareUninstallingEventData
    {
        public int ProductID { get; set; }
        public string AppVersion { get; set; }
        public DateTime? InstallDateUtc { get; set; }
        public DateTime? UninstallDateUtc { get; set; }
        public string ChannelID { get; internal set; }
        public string RegistrationKey { get; set; }
        public string UUID { get; set; }
        public string MachineID { get; set; }
        public int OS { get; set; }
    }
}
