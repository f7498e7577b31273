namespace Agent.Deceptors.BlockedProcesses
{
    /// <summary>
    /// Why a process was blocked; Unknown is the default value.
    /// </summary>
    public enum BlockedProcessReason
    {
        Unknown,
        DeceptorTarget,
        DriverBlacklist
    }

    /// <summary>
    /// Used to indicate how the MeltaTia Process Blocker should handle the prevented process and it's parent processes.
    /// </summary>
    public enum BlockedProcessType
    {
        /// <summary>
        /// Values are given explicitly so stored or sent numbers keep their meaning if members are
        /// reordered.
        /// </summary>
        Driver = 0,
        LiveKill=1,
        LiveKillParent=2,
        LiveScanKill=3,
        LiveScanParentKill=4
    }
}
