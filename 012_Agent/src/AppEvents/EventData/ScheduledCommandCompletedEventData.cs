using Agent.ServiceCommands;
using Agent.ServiceCommands.ScheduledCommands;

namespace Agent.AppEvents.EventData
{
    /// <summary>
    /// Notifies all event listeners that a scheduled command has completed and reports the success or failure.
    /// </summary>
    public class ScheduledCommandCompletedEventData
    {
        /// <summary>
        /// Gets/Sets the command id.
        /// </summary>
        public ServiceCommandId CommandId { get; set; }

        /// <summary>
        /// Gets/Sets a flag that indicates if the command scans succeeded.
        /// </summary>
        public bool Succeeded { get; set; }

        /// <summary>
        /// Gets/Sets an error message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets/Sets the scheduled command.
        /// </summary>
        public ScheduledCommand ScheduledCommand { get; set; }
    }
}
