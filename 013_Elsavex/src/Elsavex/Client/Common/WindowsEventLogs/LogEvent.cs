using Newtonsoft.Json.Linq;

namespace Elsavex.Client.Common.WindowsEventLogs
{
    /// <summary>
    /// Struct based class for ease of sending objects.
    /// </summary>
    public class LogEvent
    {
        /// <summary>
        /// Event data that will be parseable into a JSON object (provided it is valid JSON.)
        /// </summary>
        /// <remarks>Being a <see cref="JObject"/> type it will be serialized directly into JSON.</remarks>
        public JObject EventData { get; set; }
        //
        // Summary
        //     Gets or sets the event entry description.
        //
        // Returns:
        //     The event entry description. The default is null.
        public string Description { get; set; }
        //
        // Summary
        //     Gets the level for an event log entry.
        //
        // Returns:
        //     The level for an event log entry. The default is null.
        public string? Level { get; set; }
        //
        // Summary
        //     Gets the name of the event source associated with the event log entry.
        //
        // Returns:
        //     The name of the event source associated with the event log entry.
        public string? LogProvider { get; set; }
        //
        // Summary
        //     Gets the time that the event occurred.
        //
        // Returns:
        //     The local time that the event occurred, expressed in local time (DateTimeKind.Local).
        public DateTime? EventTime { get; set; }
    }
}
