/*
 * Pairs the current and previous GeoData values for a GeoData update.
 */
using Torvabex.Client.Scans.Model;

namespace Agent.AppEvents.EventData
{
    internal class GeoDataUpdatedEventData
    {
        public GeoData Current { get; set; }
        public GeoData Previous { get; set; }
    }
}
