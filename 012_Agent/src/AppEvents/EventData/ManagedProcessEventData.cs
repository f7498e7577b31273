/*
 * Describes one managed process by executable name, file path, instance id, software type and
 * instance object.
 */
using Agent.ManagedProcesses;

using Torvabex.Client.Cloud.AOData;

using Elsavex.Front.SDK.Helpers;

using Newtonsoft.Json;

using System;

namespace Agent.AppEvents.EventData
{
    internal class ManagedProcessEventData
    {
        public string PrimaryExeName { get; set; }
        public string FilePathName { get; set; }
        public Guid ProcessInstanceId { get; set; }

        /// <summary>
        /// The converter is given AOSoftwareTypeFlag.NotSet as its constructor argument.
        /// </summary>
        [JsonConverter(typeof(TolerantStringFlagsEnumConverter<AOSoftwareTypeFlag>), AOSoftwareTypeFlag.NotSet)]
        public AOSoftwareTypeFlag SoftwareType { get; set; }
        public ManagedProcessInstance Instance { get; set; }
    }
}
