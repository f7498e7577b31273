/*
 * Carries an AppState transition, and StringEnumConverter writes both states to JSON as enum names
 * rather than numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Agent.AppEvents.EventData
{
    internal class AppStateChangedEventData
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public AppState OldState { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public AppState NewState { get; set; }
    }
}
