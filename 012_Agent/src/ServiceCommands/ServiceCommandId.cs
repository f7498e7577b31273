namespace Agent.ServiceCommands
{
    public enum ServiceCommandId
    {
        /// <summary>
        /// Zero is the default, so a command whose id was never set shows up as NotSet.
        /// </summary>
        NotSet,                         // Not set
        CheckForUpdates,                // Fire command to check for updates (just makes a call to the client update manager)
        DoStatusCheck,                  // Fire command to do a status check
        StartScheduledSoftwareScans,    // fire command to start software scans (one or more types)... Notifies scan will start event
        StartFileCleanUpScan,           // Fire command to start a file clean up scan... Notifies scan will start event
        UpdateBlockCounts,              // Fire command to update block counts...
        /// <summary>
        /// The number of hours travels as the command parameter.
        /// </summary>
        PauseAgent,                     // Fired command to pause the agent for the indicated number of hours
        ResumeAgent,                    // Fired command to resume the agent operation after it has been paused
        CheckLicense,                   // Fired command to check the license
        EndFirstRun,                    // Fired command to end the first run experience
        /// <summary>
        /// Shown regardless of the agent state.
        /// </summary>
        ShowUI,                         // Fired command to show the UI... doesn't matter with state. It will always be shown if at all possible.
        ShowSplash,                     // Fired command to show the splash screen (will either be done directly or sent to the uxclient process.)
        ShowExPopUp,                    // Fired command to show an ExPop notification
    }
}
