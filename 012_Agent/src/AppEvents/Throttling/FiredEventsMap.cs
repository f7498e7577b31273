using Agent.AppEvents.Throttling;
using Elsavex.Front.SDK.Model;
using System;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace Agent.AppEvents.Throttling
{
    public class FiredEventsMap
    {
        public ConcurrentDictionary<string, EventHistory> _eventsHistory { get; set; } = new ConcurrentDictionary<string, EventHistory>();

        /// <summary>
        /// Gets or creates the history for the key and records the event in it, returning
        /// EventHistory.AddEvent's result. Under contention the factory may build an extra history,
        /// but only one is stored.
        /// </summary>
        public bool AddEvent(string key,  ApplicationEvent appEvent, TimeSpan window, int maxCount)
        {
            return _eventsHistory.AddOrUpdate(key, new EventHistory(), (existingKey, existing) =>
            {
                // we don't have to do anything with this, we just need to add the event to the set for the key
                return existing;
            }).AddEvent(appEvent, window, maxCount);
        }

        /// <summary>
        /// Returns null for a key that has never fired.
        /// </summary>
        public EventHistory GetEventHistory(string key)
        {
            if(_eventsHistory.TryGetValue(key, out var history))
            {
                return history;
            }
            return null;
        }
    }
}
