/*
 * StartReason and StartSource share members, and StartSource adds MigrationStart.
 */
namespace Agent.State.Registry
{
    public enum StartReason
    {
        Unknown,
        UserStart,
        TaskStart,
        MonitorStart,
        InstallStart,
        UninstallStart,
        UpdateStart
    }

    public enum StartSource
    {
        Unknown,
        UserStart,
        TaskStart,
        MonitorStart,
        InstallStart,
        UninstallStart,
        UpdateStart,
        MigrationStart
    }

    public enum MeltaTiaAppState
    {
        /// <summary>
        /// NOT_SET is -1 and UNINITIALIZED is 0, and each member after that takes the next integer.
        /// </summary>
        NOT_SET = -1,
        UNINITIALIZED = 0,
        INITIALIZING,
        INITIALIZED,
        STARTING,
        STARTED,
        STOPPING,
        STOPPED,
        UNINSTALLING,
        UNINSTALLED,
        SYSTEM_REBOOTING,
        ERROR,
        ABORTING
    }
}
