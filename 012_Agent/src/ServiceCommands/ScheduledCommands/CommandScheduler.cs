using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Agent.AppEvents;
using Agent.AppEvents.Events;

namespace Agent.ServiceCommands.ScheduledCommands
{
    /// <summary>
    /// Command Scheduler.  Schedule Service Commands to run at periodic intervals.
    /// 
    /// Commands are loaded into a schedule, and must be "Started"  They may be
    /// stopped through the Stop Schedule command.  Stopping the schedule will
    /// cause the scheduler thread to stop.
    /// </summary>
    public class CommandScheduler : MessageLogSource
    {
        /// <summary>
        /// The whole schedule is stored as one JSON list record in this collection.
        /// </summary>
        const string DB_COLLECTION_NAME = "CommandScheduler_Schedule_Collection";
        IDBPersist _db;
        IServiceCommandDistributor _commands;
        SynchronizedCollection<ScheduledCommand> _schedule
            = new ();
        AutoResetEvent _autoEvent = new AutoResetEvent(false);
        object _lock = new object();
        volatile bool _running;
        Thread _thread;
        IAppEventDistributor _events;

        public CommandScheduler(IServiceCommandDistributor commands, IDBPersist db, IMessageLog log,
            IAppEventDistributor events) 
            : base(log)
        {
            _commands = commands;
            _db = db;
            _events = events;

            // Commands restored here do not run until StartSchedule is called.
            RestoreSchedule();
        }

        public List<ScheduledCommand> Schedule => _schedule.ToList ();

        public bool IsRunning => _running;

        /// <summary>
        /// Start the command schedule.  
        /// </summary>
        /// <param name="granularity">The time (in seconds) the command scheduler will
        /// check to see if any scheduled tasks are ready to run.  This should
        /// be a granularity that is small enough to run scheduled commands
        /// at their intended cadence without significant deviance</param>
        public void StartSchedule(int granularity)
        {
            // Repeat calls while running are ignored, so only the first granularity takes effect.
            lock (_lock)
            {
                // Do not run if we are already running..
                if (_running)
                    return;

                _running = true;
                _thread = new Thread(ProcessScheduledCommands);
                _thread.Start(granularity);
            }
        }

        public void StopSchedule()
        {
            // stop the thread.
            lock (_lock)
            {
                // Cleared before the event is set so the woken thread sees it and exits instead of
                // looping.
                _running = false;
                //  Make sure we stop waiting for timeout
                _autoEvent.Set();
                // The thread is not joined; it may still be finishing a pass after this returns.
                _thread = null;
            }
        }

        /// <summary>
        /// Schedule a Service Command
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cadence"></param>
        public void ScheduleCommand(ServiceCommandId id, TimeSpan cadence)
        {
            // Zero, MinValue and MaxValue are rejected; other negative spans are accepted and make
            // the command fire on every pass.
            if (cadence == TimeSpan.Zero ||
                cadence == TimeSpan.MinValue || 
                cadence == TimeSpan.MaxValue)
                throw new ArgumentException("CommandScheduler::ScheduleCommand() - The argument 'cadence' is not valid");

            lock (_lock)
            {
                // At most one entry per command id; scheduling an existing id only changes its
                // cadence and keeps its StartTime and LastRun.
                var schedule = _schedule.FirstOrDefault(sc => sc.CommandId == id);
                if (schedule != null)
                {
                    // Update the cadance and persist it
                    if (schedule.Cadence != cadence)
                    {
                        schedule.Cadence = cadence;
                        PersistSchedule();
                    }

                    return;
                }

                _schedule.Add(new ScheduledCommand()
                {
                    CommandId = id,
                    Cadence = cadence
                });

                PersistSchedule();
            }
        }

        /// <summary>
        /// Unschedule the command
        /// </summary>
        /// <param name="id"></param>
        public void UnscheduleCommand(ServiceCommandId id)
        {
            lock (_lock)
            {
                // Removing a command does not cancel a firing already started on the thread pool.
                var schedule = _schedule.FirstOrDefault(sc => sc.CommandId == id);
                if (schedule != null)
                {
                    _schedule.Remove(schedule);
                    PersistSchedule();
                }
            }
        }

        /// <summary>
        /// Clear the schedule.  
        /// </summary>
        public void ClearSchedule()
        {
            lock (_lock)
            {
                _schedule.Clear();
                PersistSchedule();
            }
        }

        /// <summary>
        /// Check for any commands that should be fired.  If they are ready, fire them
        /// and update the LastRun time.
        /// </summary>
        /// <param name="obj"></param>
        void ProcessScheduledCommands(object obj)
        {
            // Granularity is seconds; for example 60 means a due command can fire up to about a
            // minute late.
            int granularity = (int)obj;

            do
            {
                //  Sleep our granularity time
                _autoEvent.WaitOne(TimeSpan.FromSeconds(granularity));

                // Checked right after the wait so StopSchedule, which sets the event, ends the
                // loop without a last pass.
                if (!_running)
                    return;

                // A snapshot is iterated so schedule changes from other threads do not break
                // enumeration.
                foreach (var item in _schedule.ToList ())
                {
                    if (item.IsReady())
                    {
                        LogMessage(LogMessageType.Debug, $"CommandScheduler - Firing scheduled command '{item.CommandId}'");

                        // Set the last run time.  If the system crashes, this will prevent it from going off twice
                        item.LastRun = System.DateTime.UtcNow;

                        // The command runs on the thread pool so a slow handler does not delay the
                        // checks; a handler longer than the cadence can overlap its next run.
                        Task.Run(() =>
                        {
                            bool success = true;
                            string message = "Scheduled command completed successfully.";
                            try
                            {
                                // The id alone is fired, so scheduled commands never carry args
                                // and handlers must cope with missing args.
                                _commands.FireCommand(this, item.CommandId);
                            }
                            catch (Exception ex)
                            {
                                LogMessage(LogMessageType.Error, $"The command handler for {item.CommandId} threw an unexpected exception.", ex);
                                success = false;
                                message = $"The command handler for {item.CommandId} threw an unexpected exception.  {ex.Message}";
                            }

                            // Fire this event directly to the app event distributor.
                            _events.FireEvent(this, 
                                new ScheduledCommandCompletedEvent(
                                    new()
                                    {
                                        CommandId = item.CommandId,
                                        Succeeded = success,
                                        Message = message,
                                        ScheduledCommand = item
                                    }));
                        });
                    }
                }

                // Save the schedule
                PersistSchedule();

            } while (_running);
        }

        /// <summary>
        /// Load the schedule from persistence
        /// </summary>
        void RestoreSchedule()
        {
            lock (_lock)
            {
                // Now read the db for the items
                var schedule = _db.FindMaxJSONRecordType<List<ScheduledCommand>>(DB_COLLECTION_NAME);
                // A missing record leaves the schedule empty.
                if (schedule == null)
                    return;

                schedule.ForEach(sc => _schedule.Add(sc));
            }
        }

        /// <summary>
        /// Save the schedule to persistence
        /// </summary>
        void PersistSchedule()
        {
            // Purge then store is not atomic; a failure between the two calls leaves no saved
            // schedule.
            lock (_lock)
            {
                // Purge all existing records first
                _db.PurgeJSONRecords<List<ScheduledCommand>>(DB_COLLECTION_NAME);

                // Than Store a new record 
                _db.StoreJSONRecord(_schedule.ToList (), DB_COLLECTION_NAME);
            }
        }
    }

    /// <summary>
    /// Serialized to persistence as part of the schedule list.
    /// </summary>
    public class ScheduledCommand
    {
        public ScheduledCommand()
        {
            // A deserialized record replaces these defaults with its stored values.
            StartTime = DateTime.UtcNow;
            LastRun = DateTime.MinValue;
        }

        /// <summary>
        /// ServiceCommandId of the command to fire
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ServiceCommandId CommandId { get; set; }

        /// <summary>
        /// Time between firing commands
        /// </summary>
        public TimeSpan Cadence { get; set; }

        /// <summary>
        /// The start time.  Defaults to Now when the ScheduledCommand
        /// is created at instantiation (and post deserialization)
        /// 
        /// May be changed at any time.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// The last time the command was run
        /// </summary>
        public DateTime LastRun { get; set; }
        
        /// <summary>
        /// Check the state of the command
        /// </summary>
        /// <returns></returns>
        public bool IsReady()
        {
            // if we are not ready to begin executing, return false
            if (DateTime.UtcNow < StartTime)
                return false;

            // based on last run time and cadence, return if ready
            DateTime lastTime = LastRun >= StartTime ? LastRun : StartTime;

            // The interval counts from the later of StartTime and LastRun; with cadence 12h and
            // LastRun 08:00, it is ready from 20:00.
            return (DateTime.UtcNow - lastTime) >= Cadence;
        }
    }
}
