/*
 * Serializable snapshot of managed software and its active and exited process instances.
 * JsonRequired makes Json.NET reject deserialization when any of the three lists is missing or
 * null.
 */
using Newtonsoft.Json;
using Torvabex.Client.Cloud.AOData;

using System.Collections.Generic;

namespace Agent.ManagedProcesses
{
    internal class ManagedProcessState
    {
        [JsonRequired]
        public List<ManagedSoftwareInfo> SoftwareInfo { get; set; }

        [JsonRequired]
        public List<ManagedProcessInstance> ActiveProcesses { get; set; }

        [JsonRequired]
        public List<ManagedProcessInstance> ExitedProcesses { get; internal set; }
    }
}
