/*
 * Keeps the event throttler's active configuration and counters in one EVMetricState that is
 * swapped as a whole and saved to a JSON collection in the database. On construction the object
 * subscribes to remote settings updates and restores the last saved state. Each update receives
 * the map of named schedules and compares it with the stored one. It picks the first schedule
 * whose install-age window covers the current time, and it rebuilds the per-event policy and
 * counter maps from that schedule. When no schedule qualifies, the state becomes null and the
 * saved copy is purged.
 */
using Agent.AppEvents.Events;
using Agent.AppSettings;
using Agent.State.Registry;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Elsavex.Front.SDK.Helpers;
using Elsavex.Front.SDK.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Timer = System.Threading.Timer;

namespace Agent.AppEvents.Throttling
{
    /// <summary>
    /// Snapshot of the throttler: every configured schedule, the one in force, its policies keyed
    /// by event name, and the fired-event counters. Counters are kept per event in DataMap, or per
    /// event and field value in SplitDataMap.
    /// </summary>
    public class EVMetricState
    {
        /// <summary>
        /// FullSettings and ActiveSchedule stay null here, and only UpdateThrottlerSettings fills
        /// them.
        /// </summary>
        public EVMetricState()
        {
            ActiveScheduleName = "";
            DataMap = new ConcurrentDictionary<string, FiredEventsMap>();
            SplitDataMap = new ConcurrentDictionary<string, ConcurrentDictionary<string, FiredEventsMap>>();
            ThrottleConfig = new Dictionary<string, EventThrottlePolicy>();
        }

        public string ActiveScheduleName { get; set; }
        public Dictionary<string, EventThrottlerSchedule> FullSettings { get; set; }
        public EventThrottlerSchedule ActiveSchedule {  get; set; }
        public ConcurrentDictionary<string, FiredEventsMap> DataMap { get; set; }
        public ConcurrentDictionary<string, ConcurrentDictionary<string, FiredEventsMap>> SplitDataMap { get; set; }
        public Dictionary<string, EventThrottlePolicy> ThrottleConfig { get; set; }
    }

    public class EventThrottlerConfiguration : MessageLogSource
    {
        public EventThrottlerConfiguration(
            IAppEventDistributor events,
            IMessageLog log,
            IDBPersist db) : base(log)
        {
            _db = db;
            events.Subscribe(AppEventType.RemoteAppSettingsUpdated, OnSettingsUpdated);

            // Runs after the subscription, so _state holds the last saved snapshot (or null) until
            // Initialize or a settings event replaces it.
            this.Restore();
        }

        public const string EVMetricStateCollectionName = "EventThrottler_Metrics";
        /// <summary>
        /// Replaced as a whole, never edited in place. Readers copy the reference once, and a
        /// reader holding an old snapshot keeps seeing it consistently.
        /// </summary>
        private volatile EVMetricState _state;
        public EVMetricState State { get { return _state; } }
        private IDBPersist _db;

        private Timer _updateConfigTimer;

        public void Initialize(AppSettingsContainer settings)
        {
            try
            {
                var throttlerSetting = settings.AgentEventSettings()?.EventThrottlerSettings;

                // Uses the result of IsDebug() as forceUpdate; when it is true, the comparison
                // with stored settings is skipped and the schedule is always re-evaluated.
                UpdateThrottlerSettings(throttlerSetting, this.IsDebug());
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "EventThrottlerConfiguration::Initialize failed", ex);
                // Unlike the event-driven path, a failure here is rethrown to the caller after
                // logging.
                throw;
            }
        }

        private bool Restore()
        {
            try
            {
                _state = _db.FindMaxJSONRecordType<EVMetricState>(EVMetricStateCollectionName);
                return true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "EventThrottler - failed to load persisted settings", ex);
                // On failure _state keeps its previous value.
                return false;
            }
        }

        private void Persist()
        {
            try
            {
                // The purge runs before the null check, so clearing the state also empties the
                // stored collection, and at most one record is stored after a successful call.
                _db.PurgeJSONRecords<EVMetricState>(EVMetricStateCollectionName);
                if (_state == null)
                {
                    return;
                }

                _db.StoreJSONRecord(_state, EVMetricStateCollectionName);
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Error, "EventThrottlerConfiguration::Persist()", e);
            }
        }

        /// <returns>True if the active configuration changed, false if not</returns>
        internal bool CheckForActiveWindowChange()
        {
            try
            {
                // A concurrent update may swap _state, so every check below reads this one local
                // copy.
                var currentState = _state; // save state in case it changes during check
                GetInstallDate(out var installDate, out var timeSinceInstall);

                LogMessage(LogMessageType.Info, $"EventThrottlerConfig - Checking configured settings for active window transition. Time since install: {timeSinceInstall}.");
                
                // Only this branch returns true: a schedule is in force and the install age has
                // left its window.
                if(currentState?.ActiveSchedule != null && !ShouldBeActive(currentState.ActiveSchedule, timeSinceInstall ))
                {
                    LogMessage(LogMessageType.Info, $"EventThrottlerConfig - Transitioning out of an active window, setting " +
                        $"will now be deactivated: {currentState.ActiveSchedule}");
                    return true;
                }
                else if (currentState?.ActiveSchedule != null)
                {
                    LogMessage(LogMessageType.Info, $"EventThrottlerConfig - schedule {currentState.ActiveScheduleName} is still within the window " +
                        $"and will remain active");
                    return false;

                }

                else if (currentState != null)
                {
                    // With no schedule in force this loop only logs schedules that have entered
                    // their window; the method still returns false. A null FullSettings throws
                    // here and lands in the catch, which also returns false.
                    foreach (var setting in currentState.FullSettings)
                    {
                        if (ShouldBeActive(setting.Value, timeSinceInstall))
                        {
                            LogMessage(LogMessageType.Info, $"EventThrottlerConfig - CheckForActiveWindowChange found setting that should be active, returning true to trigger full update");
                        }
                    }
                }
                

                return false;
            }
            catch (Exception)
            {
                return false;
            }
            
        }

        private void OnSettingsUpdated(object sender, IAppEvent appEvent)
        {
            try
            {
                LogMessage(LogMessageType.Info, $"EventThrottler::OnAppSettingsUpdated() - Processing updated application settings...");

                // The settings container travels as UpdatedSettings in the event data; a missing
                // event or payload leaves the throttler unchanged.
                RemoteAppSettingsUpdatedEventData eventData = appEvent?.GetEventData<RemoteAppSettingsUpdatedEventData>();
                var updatedSettings = eventData?.UpdatedSettings;
                if(updatedSettings is null)
                {
                    LogMessage(LogMessageType.Debug, $"EventThrottler::OnAppSettingsUpdated() - No event data was found. Returning...");
                    return;
                }

                var throttlerSetting = updatedSettings.AgentEventSettings()?.EventThrottlerSettings;

                // Called without forcing, so a repeat of identical settings is skipped.
                UpdateThrottlerSettings(throttlerSetting);
            }
            catch(Exception ex)
            {
                LogMessage(LogMessageType.Error, $"EventThrottler::OnAppSettingsUpdated() - Exception caught!", ex);
            }

        }

        public void UpdateThrottlerSettings(Dictionary<string, EventThrottlerSchedule> newSettingsNode, bool forceUpdate = false)
        {
            try
            {
                // For a Dictionary the Keys property is never null, so only a null map is caught
                // here. An empty map passes and ends with no active schedule.
                if(newSettingsNode is null || newSettingsNode.Keys is null)
                {
                    LogMessage(LogMessageType.Warning, $"EventThrottlerConfiguration::UpdateThrottlerSettings - the throttler settings are null or empty! " +
                        $"Event throttler will continue to use previous settings, if available.");
                    return;
                }
                    

                if(!forceUpdate)
                {
                    // With no stored snapshot the configuration counts as changed, so the first
                    // update always applies.
                    if (!ConfigurationHasChanged(newSettingsNode, _state?.FullSettings))
                    {
                        LogMessage(LogMessageType.Info, $"EventThrottlerConfiguration::UpdateThrottlerSettings - the throttler settings have not changed. Skipping update.");

                        return;
                    }
                    
                }

                // get our install date and time since install
                GetInstallDate(out var installDate, out var timeSinceInstall);
                EventThrottlerSchedule activeSetting = null;
                string activeSettingName = "None";

                LogMessage(LogMessageType.Info, $"EventThrottlerConfiguration::UpdateThrottlerSettings - got new application settings, updating active " +
                    $"throttling config. Time since install: {timeSinceInstall}. Installation date: {installDate}");

                // The first schedule in enumeration order that passes ShouldBeActive wins, and
                // later ones are not examined. Example: A with ActivateAfter of seven days and B
                // with none; two days after install A fails and B is chosen.
                foreach (var scheduleName in newSettingsNode.Keys)
                {
                    var schedule = newSettingsNode[scheduleName];
                    LogMessage(LogMessageType.Info, "Processing event throttler setting: " + scheduleName);

                    if (ShouldBeActive(schedule, timeSinceInstall))
                    {
                        activeSettingName = scheduleName;
                        LogMessage(LogMessageType.Info, $"EventThrottlerConfiguration::UpdateThrottlerSettings - throttler setting {scheduleName} is within the configured window and will become the active schedule. Skipping remaining schedules.");
                        activeSetting = schedule;
                        break;
                    }
                    else
                    {
                        LogMessage(LogMessageType.Info, $"EventThrottlerConfiguration::UpdateThrottlerSettings - throttler setting {scheduleName} is NOT within the configured window.");
                    }
                }


                if(activeSetting == null)
                {
                    LogMessage(LogMessageType.Debug, $"EventThrottlerConfig - no active window found, throttler will be inactive, setting state to null and" +
                        $" purging persisted data");
                    // Throttling is turned off and the stored snapshot is purged, so a restart
                    // restores nothing.
                    _state = null;
                    Persist();
                    return;
                }

                // All counters start empty, so every applied update loses the counts gathered
                // under the previous state.
                var newThrottleConfig = new Dictionary<string, EventThrottlePolicy>();

                var newDataMap = new ConcurrentDictionary<string, FiredEventsMap>();
                var newSplitDataMap = new ConcurrentDictionary<string, ConcurrentDictionary<string, FiredEventsMap>>();

                LogMessage(LogMessageType.Info, $"EventThrottler - resetting configuration and metrics");
                // for now add new metric maps and override configuration for each update
                foreach (var throttleConfig in activeSetting.ThrottleActions)
                {
                    // Two actions with the same EventName leave the later one in the config, while
                    // the counter map still holds one entry.
                    newThrottleConfig[throttleConfig.EventName] = throttleConfig;
                    if (throttleConfig.SplitOnFieldValue)
                    {

                        newSplitDataMap[throttleConfig.EventName] = new ConcurrentDictionary<string, FiredEventsMap>();
                    }
                    else
                    {
                        newDataMap[throttleConfig.EventName] = new FiredEventsMap();
                    }
                }

                var newState = new EVMetricState
                {
                    FullSettings = newSettingsNode,
                    ActiveSchedule = activeSetting,
                    ActiveScheduleName = activeSettingName,
                    DataMap = newDataMap,
                    SplitDataMap = newSplitDataMap,
                    ThrottleConfig = newThrottleConfig

                };
                // Publishes the fully built snapshot in one reference write, so readers never see
                // a half-filled state.
                _state = newState;

                Persist();
                LogMessage(LogMessageType.Info, $"EventThrottlerConfig::Schedule {activeSettingName} is now active");
            }
            catch(Exception ex)
            {
                LogMessage(LogMessageType.Error, $"EventThrottlerConfiguration::UpdateThrottlerSettings - error while updating throttlersettings! The event " +
                    $"throttler may not function normally", ex);
            }
            
        }


        private void GetInstallDate(out DateTime? installDate, out TimeSpan timeSinceInstall)
        {
            // A null install date is replaced with the current time in the registry state; this
            // call still reports TimeSpan.MinValue, and later calls measure from the stored time.
            installDate = ElsavexAgentRegState.InstallDateUtc;
            // MinValue never exceeds a configured ActivateAfter, so while the date is unknown only
            // schedules without ActivateAfter can be active.
            timeSinceInstall = TimeSpan.MinValue;

            if (installDate is null)
            {
                LogMessage(LogMessageType.Info, $"EventThrottlerConfiguration::UpdateThrottlerSettings - Install date found in the registry was null! " +
                    $"Using current time as the install date! Updating install date in the registry!");
                ElsavexAgentRegState.InstallDateUtc = DateTime.UtcNow;
                return;
            }

            timeSinceInstall = DateTime.UtcNow - (DateTime)installDate;
        }

        private bool ConfigurationHasChanged(Dictionary<string, EventThrottlerSchedule> newSettings, Dictionary<string, EventThrottlerSchedule> oldSettings)
        {
            var hasChanged = false;
            if (oldSettings == null)
            {
                LogMessage(LogMessageType.Info, $"EventThrottlerConfiguration::ConfigurationHasChanged() - old config is null");
                hasChanged = true;

            }
            else
            {
                // Both maps are serialized to JSON trees and compared by value, so a fresh
                // dictionary with equal content counts as unchanged.
                var newSettingsObj = JObject.FromObject(newSettings);
                var oldSettingsObj = JObject.FromObject(oldSettings);
                // check if there are any changes to the application settings event throttler node
                hasChanged = !JToken.DeepEquals(newSettingsObj, oldSettingsObj);
            }

            return hasChanged;
        }

        private bool ShouldBeActive(EventThrottlerSchedule throttlerSetting, TimeSpan timeSinceInstall)
        {
            // A schedule without ActivateAfter is always active, and its DeactivateAfter is then
            // ignored.
            if(!throttlerSetting.ActivateAfter.HasValue)
            {
                return true;
            }

            // Both bounds are strict. With ActivateAfter of one day and DeactivateAfter of 30
            // days, an age of exactly one day fails, ten days passes and 30 days fails.
            if (throttlerSetting.ActivateAfter.HasValue && timeSinceInstall > throttlerSetting.ActivateAfter.Value && 
                (!throttlerSetting.DeactivateAfter.HasValue || (throttlerSetting.DeactivateAfter.Value > timeSinceInstall)))
            {
                return true;
            }

            return false;
        }

        private void LogMetrics(EVMetricState persistedSettings)
        {
            try
            {

                // The opening banner is written even when there is nothing to dump.
                this.LogMessage(LogMessageType.Csv, "*****************  BEGIN EVENT_THROTTLER METRICS DUMP   ********************");
                if (persistedSettings == null)
                {
                    return;
                }

                var builder = new StringBuilder();
                builder.AppendLine("***************     Stored Configuration    *******************");
                // active schedule
                if (persistedSettings.FullSettings != null)
                {
                    foreach (var sched in persistedSettings.FullSettings)
                    {
                        builder.AppendLine($"Schedule name: {sched.Key} - \n{sched.Value}");
                    }
                }
                if (persistedSettings.ActiveSchedule != null)
                {
                    builder.AppendLine("***************     Stored Active Schedule    *******************");
                    builder.AppendLine($"Active schedule name: {persistedSettings.ActiveScheduleName}\n" +
                        $"Config:{persistedSettings.ActiveSchedule}");
                }
                else
                {
                    builder.AppendLine("\nNo active schedule at time of persistence");
                }
                // actions
                if (persistedSettings.ThrottleConfig != null)
                {
                    builder.AppendLine("***************     Stored Active Throttle Actions    *******************");
                    foreach (var action in persistedSettings.ThrottleConfig)
                    {
                        builder.AppendLine($"Throttle Action: {action.Key}\nConfig: \n{action.Value}");
                    }
                }

                // full data
                if (persistedSettings.DataMap != null)
                {
                    builder.AppendLine($"****************    DATA    ********************");
                    foreach (var data in persistedSettings.DataMap)
                    {
                        var name = data.Key;
                        var value = data.Value;
                        builder.AppendLine($"Key: {name}, count: {value?._eventsHistory?.Values?.Count}");
                        if (value?._eventsHistory is not null)
                        {
                            // Each history is indexed by the event name taken from the outer map
                            // key. An exception anywhere in the dump ends it in the catch, before
                            // the closing banner.
                            var counts = value?._eventsHistory[name];

                            var timestamps = string.Join(",", counts._eventTimes.Select(time => time.ToString()));
                            builder.AppendLine($"Timestamp data: {timestamps}");
                        }
                    }
                }

                // split data
                if (persistedSettings.SplitDataMap != null)
                {
                    builder.AppendLine($"****************    SPLIT DATA    ********************");

                    foreach (var splitData in persistedSettings.SplitDataMap)
                    {
                        var name = splitData.Key;
                        var metricValues = splitData.Value;
                        builder.AppendLine($"*****************  Split Event Name: {name}  **************");

                        foreach (var metricData in metricValues)
                        {
                            var value = metricData.Key;
                            var history = metricData.Value;
                            builder.AppendLine($"\nValue: {value}, count: {history?._eventsHistory?.Values?.Count}");

                            if (history?._eventsHistory is not null)
                            {
                                // Uses the split event name, not the field value, as the index
                                // into each value's history.
                                var counts = history?._eventsHistory[name];

                                var timestamps = string.Join(",", counts._eventTimes.Select(time => time.ToString()));
                                builder.AppendLine($"Timestamp data: {timestamps}");
                            }
                        }
                    }
                }
                this.LogMessage(LogMessageType.Csv, builder.ToString());
                this.LogMessage(LogMessageType.Csv, "*****************   END EVENT_THROTTLER METRICS DUMP   ********************");
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "Could not log event metrics", ex);
            }
        }
    }
}
