/*
 * Defines the pause and resume commands and their argument types, which the handler reads back
 * through GetCommandArgs.
 */
using Agent.WebMessaging.Messages.MessagePayloads;
using Newtonsoft.Json;
using System;

namespace Agent.ServiceCommands.Commands
{
    /// <summary>
    /// Command to pause the local agent
    /// </summary>
    public class PauseAgentCommand : ServiceCommand<PauseAgentCommandArgs>
    {
        /// <summary>
        /// Leaves CommandArgs null, so the handler pauses for its 20-minute fallback rather than
        /// the args' own default duration.
        /// </summary>
        public PauseAgentCommand() : 
            base(ServiceCommandId.PauseAgent) 
        { }

        public PauseAgentCommand(PauseAgentCommandArgs args) : 
            base (ServiceCommandId.PauseAgent, args)
        { }

        /// <summary>
        /// Builds args inline; the handler uses this duration as given, starting an auto-resume
        /// countdown only when it passes its validity check.
        /// </summary>
        public PauseAgentCommand(string reason, TimeSpan duration) : 
            base(ServiceCommandId.PauseAgent) 
        {
            CommandArgs = new PauseAgentCommandArgs
            {
                Reason = reason,
                PauseDuration = duration
            };
        }

        public static TimeSpan DefaultPauseDuration => TimeSpan.MaxValue;
    }

    /// <summary>
    /// Command to resume the local agent
    /// </summary>
    public class ResumeAgentCommand : ServiceCommand<ResumeAgentCommandArgs>
    {
        /// <summary>
        /// Leaves CommandArgs null; the resume handler then uses the command id as the reason.
        /// </summary>
        public ResumeAgentCommand() :
            base(ServiceCommandId.ResumeAgent)
        { }

        public ResumeAgentCommand(ResumeAgentCommandArgs args) :
            base(ServiceCommandId.ResumeAgent, args)
        { }

        public ResumeAgentCommand(string reason) :
            base (ServiceCommandId.ResumeAgent) 
        {
            CommandArgs = new ResumeAgentCommandArgs
            {
                Reason = reason
            };
        }
    }

    /// <summary>
    /// Arguments for pausing the local agent
    /// </summary>
    public class PauseAgentCommandArgs
    {
        /// <summary>
        /// Starts with reason "TestHarness" and DefaultPauseDuration; values set afterwards
        /// overwrite both.
        /// </summary>
        public PauseAgentCommandArgs()
        {
            Reason = "TestHarness";
            PauseDuration = PauseAgentCommand.DefaultPauseDuration;
        }

        public string Reason { get; set; }
        public TimeSpan PauseDuration { get; set; }
    }

    /// <summary>
    /// Arguments for resuming the local agent
    /// </summary>
    public class ResumeAgentCommandArgs
    {
        /// <summary>
        /// The default "TestHarness" reason is non-empty, so the handler keeps it instead of
        /// substituting the command id.
        /// </summary>
        public ResumeAgentCommandArgs()
        {
            Reason = "TestHarness";
        }

        public string Reason { get; set; }
    }
}
