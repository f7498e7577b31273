/*
 * Update details. It adds the previous agent version and update UTC date, has no OS field, and
 * ChannelID is settable only within this assembly.
 */
using System;

namespace Agent.AppEvents.EventData
{
    public class SoftwareUpdatedEventData
    {
        public int ProductID { get; set; }
        public string AppVersion { get; set; }
        public string PreviousAgentVersion { get; set; }
        public DateTime? UpdateDateUtc { get; set; }
        public string ChannelID { get; internal set; }
        public string RegistrationKey { get; set; }
        public string UUID { get; set; }
        public string MachineID { get; set; }
        public string CommandLineArg { get; set; }
    }
}
