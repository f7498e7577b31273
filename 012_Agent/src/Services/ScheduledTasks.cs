/*
 * Keeps the agent's recurring service commands on a command scheduler, with how often each runs
 * taken from app settings and falling back to defaults. StartAllTasks must be called first: until
 * then there is no scheduler, and the other public methods do nothing. Once started, the cadences
 * are applied again each time a remote app settings update event arrives.
 */
using Agent.AppEvents;
using Agent.AppEvents.Events;
using Agent.ServiceCommands;
using Agent.ServiceCommands.ScheduledCommands;
using Agent.State;
using Agent.State.Registry;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Elsavex.Front.SDK.Helpers;

namespace Agent.Services
{
    public class ScheduledTasks : MessageLogSource
    {
        IDBPersist _db;
        IAppEventDistributor _events;
        /// <summary>
        /// Null until StartAllTasks runs; the null-conditional calls below depend on this.
        /// </summary>
        CommandScheduler? _scheduledCommands; 
        AgentStateManager _stateManager;

        public ScheduledTasks(
            IDBPersist db, 
            IAppEventDistributor events, 
            AgentStateManager stateManager, 
            IMessageLog log) : base(log) 
        { 
            _events = events;
            _log = log;
            _db = db;
            _stateManager = stateManager;
        }

        /// <summary>
        /// Null before StartAllTasks, otherwise the scheduler's current schedule.
        /// </summary>
        public List<ScheduledCommand>? ScheduledCommands => _scheduledCommands?.Schedule;

        public void ClearScheduledCommands()
        {
            _scheduledCommands?.ClearSchedule();
        }

        /// <summary>
        /// Stops the scheduler if one exists; a failure is logged, not thrown, so shutdown can
        /// carry on.
        /// </summary>
        public void Shutdown()
        {
            try
            { 
                _scheduledCommands?.StopSchedule(); 

            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, $"ScheduledTasks::Shutdown() - exception caught", ex);
            }
        }

        /// <summary>
        /// Lets callers add a command at run time. Before StartAllTasks this does nothing, and
        /// errors are only logged.
        /// </summary>
        public void AddScheduleCommand(ServiceCommandId id, TimeSpan cadence)
        {
            try 
            { 
                _scheduledCommands?.ScheduleCommand(id, cadence);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, $"ScheduledTasks::AddScheduleCommand() - exception caught", ex);
            }
        }

        public void RemoveScheduleCommand(ServiceCommandId id)
        {
            try 
            { 
                _scheduledCommands?.UnscheduleCommand(id);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, $"ScheduledTasks::RemoveScheduleCommand() - exception caught", ex);
            }
        }

        /// <summary>
        /// The scheduler must exist before UpdateTasks, which dereferences it. The settings
        /// subscription is made last, so an update event cannot arrive before the first schedule is
        /// set up; false means none of this is known to have completed.
        /// </summary>
        public bool StartAllTasks(IServiceCommandDistributor commands, AppSettingsContainer? appSettings)
        {
            try
            {
                _scheduledCommands = new CommandScheduler(commands, _db, _log, _events);
                UpdateTasks(appSettings);
                _scheduledCommands.StartSchedule(10); // check every 10 seconds if a task needs to execute
                _events.Subscribe(AppEventType.RemoteAppSettingsUpdated, OnAppSettingsUpdated);

                return true;
            }
            catch (Exception ex) 
            {
                LogMessage(LogMessageType.eError, $"ScheduledTasks::StartAllTasks() - Tasks did not initialize correctly", ex);
                return false; // this is a big deal.
            }
        }


        /// <summary>
        /// Called at start-up and again on each settings update. Each command uses the configured
        /// cadence when GetTaskCadence accepts it, otherwise the matching default, so missing
        /// settings still give a full schedule.
        /// </summary>
        private void UpdateTasks(AppSettingsContainer? appSettings)
        {
            try
            {
                LogMessage(LogMessageType.eInfo, "ScheduledTasks::UpdateTasks() - Updating scheduled commands");

                // When the settings hold no scheduled tasks section, a new settings object is
                // used, so every cadence comes from the defaults.
                ScheduledTaskSettings scheduledTasks = appSettings.GetAgentSetting("scheduledTasks", new ScheduledTaskSettings());
                
                // Services to initialize
                _scheduledCommands!.ScheduleCommand(ServiceCommandId.CheckForUpdates, 
                    ScheduledTaskSettings.GetTaskCadence(scheduledTasks.CheckForUpdates, ScheduledTaskDefaults.CheckForUpdates));

                _scheduledCommands!.ScheduleCommand(ServiceCommandId.DoStatusCheck, 
                    ScheduledTaskSettings.GetTaskCadence(scheduledTasks.DoStatusCheck, ScheduledTaskDefaults.DoStatusCheck));

                _scheduledCommands!.ScheduleCommand(ServiceCommandId.StartFileCleanUpScan, 
                    ScheduledTaskSettings.GetTaskCadence(scheduledTasks.StartFileCleanUpScan, ScheduledTaskDefaults.StartFileCleanUpScan));

                _scheduledCommands!.ScheduleCommand(ServiceCommandId.StartScheduledSoftwareScans,
                    ScheduledTaskSettings.GetTaskCadence(scheduledTasks.StartScheduledSoftwareScans, ScheduledTaskDefaults.StartScheduledSoftwareScans));

                _scheduledCommands!.ScheduleCommand(ServiceCommandId.UpdateBlockCounts,
                    ScheduledTaskSettings.GetTaskCadence(scheduledTasks.UpdateBlockCounts, ScheduledTaskDefaults.UpdateBlockCounts));

                _scheduledCommands!.ScheduleCommand(ServiceCommandId.CheckLicense,
                    ScheduledTaskSettings.GetTaskCadence(scheduledTasks.CheckLicense, ScheduledTaskDefaults.CheckLicense));

                // Checked on every call, so a settings update during the first run schedules this
                // command again.
                if (_stateManager.IsFirstRun) // if first run, start a 30 minute timer and monitor for startup scans to finish to report back.
                {
                    _scheduledCommands!.ScheduleCommand(ServiceCommandId.EndFirstRun, TimeSpan.FromMinutes(30));
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, $"ScheduledTasks::UpdateTasks() - exception caught", ex);
            }
        }
        /// <summary>
        /// Handler for remote settings updates; an event without data passes null settings on to
        /// UpdateTasks.
        /// </summary>
        private void OnAppSettingsUpdated(object? arg1, IAppEvent appEvent)
        {
            try
            {
                LogMessage(LogMessageType.eInfo, "ScheduledTasks::OnAppSettingsUpdated() - Updating scheduled commands from AppSettings");
                var eventData = appEvent.GetEventData<RemoteAppSettingsUpdatedEventData>();
                AppSettingsContainer? updatedAppSettings = eventData?.UpdatedSettings;
                UpdateTasks(updatedAppSettings);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, $"ScheduledTasks::OnAppSettingsUpdated() - exception caught", ex);
            }
        }


    }
}
