namespace Elsavex.Client.Common.WindowsEventLogs
{
    /// <summary>
    /// Class for storing and serializing LogEvents in JSON
    /// </summary>
    public class ElsavexWindowsEvents
    {
        /// <summary>
        /// Both lists start empty rather than null, so they serialize as [] when no events exist.
        /// </summary>
        public ElsavexWindowsEvents()
        {
            Dns = new List<LogEvent>();
            Watchdog = new List<LogEvent>();
        }

        public List<LogEvent> Dns { get; set; }
        public List<LogEvent> Watchdog { get; set; }
    }
}
