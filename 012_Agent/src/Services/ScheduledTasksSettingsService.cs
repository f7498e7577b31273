using System;
using Torvabex.Client.Common.Extensions;
using Newtonsoft.Json;

namespace Agent.Services
{
    /// <summary>
    /// Scheduled Task defaults.  Used for default settings in case our persistence resets.
    /// </summary>
    public class ScheduledTaskDefaults
    {
        //  Defaults used when the Agent is reset and the Service needs to
        //  restart the tasks.
        public static TimeSpan CheckForUpdates { get { return TimeSpan.FromDays(3); } }
        /// <summary>
        /// Each default is used only when the configured value is missing, unparsable or not a
        /// valid non-zero span.
        /// </summary>
        public static TimeSpan DoStatusCheck { get { return TimeSpan.FromDays(1); } }
        public static TimeSpan StartFileCleanUpScan { get { return TimeSpan.FromDays(14); } }
        public static TimeSpan StartScheduledSoftwareScans { get { return TimeSpan.FromDays(14); } }
        public static TimeSpan UpdateBlockCounts { get { return TimeSpan.FromHours(12); } }
        public static TimeSpan CheckLicense { get { return TimeSpan.FromDays(1); } }
    }

    /// <summary>
    /// String-typed so a blank value in the config file deserializes cleanly and is resolved per
    /// task through GetTaskCadence.
    /// </summary>
    internal class ScheduledTaskSettings
    {
        //  These are strings so the config file can have empty values.  
        public string CheckForUpdates { get; set; }
        public string DoStatusCheck { get; set; }
        public string StartFileCleanUpScan { get; set; }
        public string StartScheduledSoftwareScans { get; set; }
        public string UpdateBlockCounts { get; set; }
        public string CheckLicense { get; set; }

        /// <summary>
        /// Returns the parsed span, or the given default when the string is null, empty,
        /// unparsable, or fails IsValidNonZero.
        /// </summary>
        public static TimeSpan GetTaskCadence(string taskCadence, TimeSpan @default)
        {
            //  Attempt to parse the value; if it is missing, unparsable or not
            //  a valid non-zero span, return the default value for the task.
            TimeSpan value;
            // An empty config value counts as unset, so it falls back rather than scheduling a
            // zero cadence.
            if (string.IsNullOrEmpty(taskCadence) || !TimeSpan.TryParse(taskCadence, out value))
                return @default;

            if (!value.IsValidNonZero())
                return @default;

            return value;
        }
    }
}
