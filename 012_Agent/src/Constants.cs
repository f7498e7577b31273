namespace Agent
{
    /// <summary>
    /// Constants of the agent's process manager.
    /// </summary>
    internal static class Constants
    {
        /// <summary>Log prefix and default block tag of the process manager.</summary>
        public const string PROC_MAN_PREFIX = "ProcMan";

        /// <summary>The NT path prefix the driver puts before image paths.</summary>
        public const string FILEPATH_STRIP = @"\??\";

        /// <summary>Agent-setting key of the AO data settings URL.</summary>
        public const string SETTINGS_AODATA_SETTINGS_URL = "AODataSettingsUrl";
    }
}
