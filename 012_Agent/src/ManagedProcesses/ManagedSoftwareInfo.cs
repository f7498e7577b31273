/*
 * Wraps an AOSoftwareInfo and exposes its primary executable name and its type flags as text.
 * These yield null and an empty string respectively when no info was given.
 */
using Torvabex.Client.Cloud.AOData;

namespace Agent.ManagedProcesses
{
    public class ManagedSoftwareInfo
    {
        public ManagedSoftwareInfo(AOSoftwareInfo softwareInfo) 
        { 
            SoftwareInfo = softwareInfo;
        }

        public string PrimaryExeFileName => SoftwareInfo?.PrimaryExeFileName;

        public string SoftwareTypes => $"{((AOSoftwareTypeFlag?)SoftwareInfo?.SoftwareTypeFlags)}";

        public AOSoftwareInfo SoftwareInfo { get; private set; }
    }
}
