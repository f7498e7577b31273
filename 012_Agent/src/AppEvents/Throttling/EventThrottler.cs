using System;
using System.Collections.Generic;
using System.Linq;
using Elsavex.Front.SDK.Model;
using Torvabex.Client.Common.Logging;
using System.Collections.Concurrent;
using Elsavex.Front.SDK.Helpers;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using Torvabex.Client.DB.Persistence;
using System.Text.Json.Serialization;

namespace Agent.AppEvents.Throttling
{
    public class AgentEventSettings
    {
        [JsonPropertyName("eventThrottlerSettings")]
        public Dictionary<string, EventThrottlerSchedule> EventThrottlerSettings { get; set; }
        public AgentEventSettings() { }
    }

    /// <summary>
    /// Keeps event times sorted ascending so that window counts and cleanup can use binary search.
    /// </summary>
    public class EventHistory
    {
        public List<DateTime> _eventTimes { get; set; } = new List<DateTime>();

        public DateTime LastEventTime { get; set; }

        public int TotalEventCount { get { return _eventTimes.Count; } }

        public bool AddEvent(ApplicationEvent evt, TimeSpan window, int maxCount)
        {
            lock (_eventTimes)
            {                
                DateTime eventTime = evt.EventTimestamp.UtcDateTime;
                // The window is measured from the current time, not from the event's own
                // timestamp.
                DateTime windowStart = DateTime.UtcNow - window;

                // if time is inside window...
                if (CountEventsLaterThan(windowStart) < maxCount)
                {
                    // add time to list
                    InsertDate(eventTime);
                    // This is the largest time in the list, which is not always the event just
                    // added if it arrived late.
                    LastEventTime = _eventTimes[_eventTimes.Count - 1];
                    // allow event to pass
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        private int InsertDate(DateTime eventTime)
        {
            // find where eventTime fits in sorted list and insert it
            int pos = GetFirstElementYoungerThan(eventTime);
            _eventTimes.Insert(pos, eventTime);
            return pos;
        }

        public int CountEventsLaterThan(DateTime timeBoundary)
        {
            lock (_eventTimes)
            {
                // if list does not contain an element that matches specified timeBoundary,
                // Binary Search returns the next element larger than the timeBoundary (and returns it as a bitwise complement)
                return _eventTimes.Count - GetFirstElementYoungerThan(timeBoundary);
            }
        }

        /// <summary>
        /// Returns the position of the first element in list that is younger than timeBoundary
        /// </summary>
        /// <param name="timeBoundary"></param>
        /// <returns></returns>
        private int GetFirstElementYoungerThan(DateTime timeBoundary)
        {
            int pos = _eventTimes.BinarySearch(timeBoundary);
            if (pos < 0)
            {
                // ~pos is the insert point. Duplicates land before an existing equal entry.
                pos = ~pos; // If exact match is not found, then returs next larger value as a bitwise complement...
            }
            return pos;
        }
        
        /// <summary>
        /// Removes events before timestamp passed in.
        /// Returns count of removed events.
        /// </summary>
        /// <param name="valuesBefore"></param>
        /// <returns></returns>
        public int Cleanup(DateTime valuesBefore)
        {
            lock (_eventTimes)
            {
                int before = _eventTimes.Count;

                // if list does not contain an element that matches specified timeBoundary,
                // Binary Search returns the next element larger than the timeBoundary (and returns it as a bitwise complement)
                // otherwise return position of found timestamp
                int pos = GetFirstElementYoungerThan(valuesBefore);
                // pos at or past the end means every entry is older than the cutoff, so the whole
                // list is cleared.
                if (pos < 0 || pos >= _eventTimes.Count)
                {
                    _eventTimes.Clear();
                    return before;
                }

                // Removing in place keeps the object that AddEvent and Cleanup lock on.
                _eventTimes.RemoveRange(0, pos);
                return before - _eventTimes.Count;
            }
        }
    }

    public class EventThrottlePolicy
    {
        public string ThrottleIfContains { get; set; } = "";
        public string DontThrottleIfContains { get; set; } = "";
        public string EventName { get; set; } = "";
        public string FieldPath { get; set; } = "";
        public string FieldValue { get; set; } = "";
        public TimeSpan EventCountWindow { get; set; }
        public int MaxCountPerPeriod { get; set; }
        public bool SplitOnFieldValue { get; set; }

        /// <summary>
        /// Equality and hashing use only name, path, value and split flag. Window, count and
        /// contains-filters are ignored.
        /// </summary>
        public string ObjectKey()
        {
            return $"{this.EventName}_{this.FieldPath}_{this.FieldValue}_{this.SplitOnFieldValue}";
        }

        public override bool Equals(Object obj)
        {
            // A non-policy argument makes the cast throw, and a null one throws when ObjectKey is
            // called.
            EventThrottlePolicy p = (EventThrottlePolicy)obj;
            return this.ObjectKey() == p.ObjectKey();
        }

        public override int GetHashCode()
        {
            return this.ObjectKey().GetHashCode();
        }

        public override string ToString()
        {
            return $"\tThrottle Event: {this.EventName}\n" +
                $"\t\tField Path: {this.FieldPath}\n" +
                $"\t\tField Value: {this.FieldValue}\n" +
                $"\t\tSplitOnFieldValue: {this.SplitOnFieldValue}\n" +
                $"\t\tCount Window: {this.EventCountWindow.ToString()}\n" +
                $"\t\tMax Count: {this.MaxCountPerPeriod}\n";
        }
    }

    public class EventThrottler : MessageLogSource
    {
        private EventThrottlerConfiguration _configurationManager;
        private IDBPersist _persistence;

        public EventThrottler(IAppEventDistributor events, IDBPersist db, IMessageLog log) : base(log)
        {
            _persistence = db;
            _configurationManager = new EventThrottlerConfiguration(events, log, db);
        }

        /// <summary>
        /// This method initializes the Event Throttling Configuration Manager with the app settings. The initialization may take a few minutes to complete.
        /// </summary>
        /// <param name="settings"></param>
        public void Initialize(AppSettingsContainer settings)
        {
            this._configurationManager.Initialize(settings);
        }

        public bool IsThrottled(ApplicationEvent appEvent)
        {
            return !CanSendEvent(appEvent);
        }

        public bool CanSendEvent(ApplicationEvent appEvent)
        {
            // When a policy exists but neither map holds the event name, this true is returned.
            bool canSend = true;

            try
            {
                EVMetricState state = this._configurationManager.State;
                if (state == null || state.ActiveSchedule == null)
                {
                    LogMessage(LogMessageType.Information, "EventThrottler(" + appEvent.EventName + ") - no active config, event will be sent");
                    return true;
                }

                if (state.ThrottleConfig.TryGetValue(appEvent.EventName, out EventThrottlePolicy policy))
                {
                    if (state.DataMap.TryGetValue(appEvent.EventName, out var map))
                    {
                        return CanSend(appEvent, policy, map);
                    }
                    else if (state.SplitDataMap.TryGetValue(appEvent.EventName, out var mapToSend))
                    {
                        // Split policies keep a separate count per value of the field at
                        // FieldPath. An event without that field is never throttled.
                        var splitValue = GetFieldValue(policy.FieldPath, appEvent);
                        if (string.IsNullOrEmpty(splitValue))
                        {
                            LogMessage(LogMessageType.Verbose, "EventThrottler::CanSendEvent - Could not get splitValue from app event " + appEvent.EventName);
                            return true;
                        }

                        if (mapToSend.TryGetValue(splitValue, out var mapSplit))
                        {
                            return CanSend(appEvent, policy, mapSplit);
                        }
                        else
                        {
                            mapSplit = new FiredEventsMap();
                            // The first event with a new split value creates its history on
                            // demand.
                            mapToSend[splitValue] = mapSplit;
                            return CanSend(appEvent, policy, mapSplit);
                        }
                    }
                }
                else
                {
                    LogMessage(LogMessageType.Information, "EventThrottler::CanSendEvent - Event name " + appEvent.EventName + " does not have an active throttling configuration, event will be sent.");
                    return true;
                }

                return canSend;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Warning, "EventThrottler::CanSendEvent encountered unexpected issue while analyzing event. Returning true", ex);
                return true;
            }
        }

        private bool CanSend(ApplicationEvent appEvent, EventThrottlePolicy throttleAction, FiredEventsMap eventMap)
        {
            bool result = true;
            // Events that the contains-filters exempt pass without being counted.
            if (ShouldThrottle(appEvent, throttleAction))
            {
                result = eventMap.AddEvent(appEvent.EventName, appEvent, throttleAction.EventCountWindow, throttleAction.MaxCountPerPeriod);

                if (result)
                {
                    LogMessage(LogMessageType.Information, "$EventThrottler - persisting throttler data");
                    // The whole state is rewritten after every allowed counted event, which means
                    // one database purge and store per event.
                    this._persistence.PurgeJSONRecords<EVMetricState>("EventThrottler_Metrics");
                    this._persistence.StoreJSONRecord(this._configurationManager.State, "EventThrottler_Metrics");
                }
            }

            return result;
        }

        private bool ShouldThrottle(ApplicationEvent appEvent, EventThrottlePolicy throttleAction)
        {
            // With no filters set, every event of the name is counted.
            if (string.IsNullOrEmpty(throttleAction.DontThrottleIfContains) && string.IsNullOrEmpty(throttleAction.ThrottleIfContains))
            {
                return true;
            }

            // Filters are plain substring tests on the serialized JSON, so they can also match key
            // names or parts of values.
            string evtDataAsJsonString = Newtonsoft.Json.JsonConvert.SerializeObject(appEvent.EventData);

            // DontThrottleIfContains takes precedence. When it is set, ThrottleIfContains is never
            // checked.
            if (!string.IsNullOrEmpty(throttleAction.DontThrottleIfContains))
            {
                var dontThrottleIfContainsResult = !evtDataAsJsonString.Contains(throttleAction.DontThrottleIfContains);
                if(!dontThrottleIfContainsResult)
                    LogMessage(LogMessageType.Information, $"$EventThrottler - The event data for '{appEvent.EventName}' contains the DontThrottleIfContains " +
                        $"filter '{throttleAction.DontThrottleIfContains}'. It will not be throttled by the current policy.");
                return dontThrottleIfContainsResult;
            }
            else if (!string.IsNullOrEmpty(throttleAction.ThrottleIfContains))
            {
                var throttleIfContainsResult = evtDataAsJsonString.Contains(throttleAction.ThrottleIfContains);
                if (!throttleIfContainsResult)
                {
                    LogMessage(LogMessageType.Information, $"$EventThrottler - The event data for '{appEvent.EventName}' does not contain the ThrottleIfContains filter " +
                        $"'{throttleAction.ThrottleIfContains}'. It will not be throttled by the current policy.");
                    return throttleIfContainsResult;
                }
                LogMessage(LogMessageType.Information, $"$EventThrottler - The event data for '{appEvent.EventName}' contains the ThrottleIfContains " +
                    $"filter '{throttleAction.ThrottleIfContains}'. It will be throttled by the current policy.");
                return throttleIfContainsResult;
            }
            return true;
        }

        private string GetFieldValue(string fieldPath, ApplicationEvent appEvent)
        {
            try
            {
                return appEvent.EventData.SelectToken(fieldPath).Value<string>();
            }
            catch (Exception)
            {
                // do not log - this will throw if the field path is not present on every event.
                return null;
            }
        }

        /// <summary>
        /// A scan is checked as a synthetic "PnpScan" event, so scan limits come from the policy
        /// configured under that name.
        /// </summary>
        public bool CanStartScan(string deviceName)
        {
            DummyScanEvent dummy = new DummyScanEvent(deviceName);
            return this.CanSendEvent(dummy);
        }

        public class DummyScanEvent : ApplicationEvent
        {
            public DummyScanEvent(string deviceName)
            {
                this.EventName = "PnpScan";
                this.EventData = new JObject();
                this.EventData["DeviceName"] = deviceName;
                // Local time is used here. AddEvent converts it with UtcDateTime.
                this.EventTimestamp = DateTime.Now;
            }
        }
    }
}
