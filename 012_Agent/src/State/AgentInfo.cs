/*
 * Holds agent identity values and reports the debug flag and the installed executable's file
 * version, read from disk on each access.
 */
using System;

using System.Diagnostics;
using JitDriverLib;

namespace Agent.State
{
    public class AgentInfo
    {
        public bool IsDebug => App.IsDebug;
        public string? MachineId { get; set; }
        public string UUID { get; set; }
        public Guid? RegKey { get; set; }
        public string? AppVersion
        {
            get
            {
                try
                {
                    return FileVersionInfo.GetVersionInfo(Agent.State.Registry.ElsavexAgentRegState.AgentInstallPathName)?.FileVersion;
                }
                catch
                {
                    return "0.0.0.0";
                }
            }
        }
    }
}
