/*
 * Handles the PauseAgent and ResumeAgent service commands with one callback that branches on
 * CommandId. A pause lifts URL blocks, disables DNS service blocks, restores local DNS and fires
 * AgentPausedEvent. A resume reverses those steps and fires AgentPauseResumedEvent. When a pause
 * carries a usable duration, a background task waits it out and then resumes with reason
 * "DurationExpired"; the shared _resumeTimer lets each new pause cancel the previous countdown.
 */
using Agent.AppEvents.Events;
using Agent.ServiceCommands.Commands;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.DNS.Service.SDK.Messages;
using LanraVik.One.MessageLib.Messaging;
using System;
using System.Threading.Tasks;

namespace Agent.ServiceCommands.CommandHandlers
{
    /// <summary>
    /// Service Command Listener to Handle PauseAgent and ResumeAgent commands.
    /// </summary>
    public class AgentPauseCommandHandler : ElsavexServiceCommandListener
    {
        /// <summary>
        /// Token source of the latest timed pause; null until the first one, then replaced by each
        /// later timed pause but never reset to null.
        /// </summary>
        private CancellationTokenSource? _resumeTimer;

        /// <summary>
        /// Adds a factory for this type to the base listener's static list, so Initialize creates
        /// an instance, sets its log and environment, and calls RegisterEventHandlers.
        /// </summary>
        static AgentPauseCommandHandler()
        {
            AddFactory<AgentPauseCommandHandler>();
        }

        protected override void RegisterEventHandlers(IServiceCommandDistributor commands)
        {
            commands.Subscribe(ServiceCommandId.PauseAgent, OnAgentPauseResume);
            commands.Subscribe(ServiceCommandId.ResumeAgent, OnAgentPauseResume);
        }

        private void OnAgentPauseResume(object sender, ServiceCommand command)
        {
            try
            {
                LogCommand(command);

                if (command.CommandId == ServiceCommandId.PauseAgent)
                {
                    var args = command.GetCommandArgs<PauseAgentCommandArgs>();
                    // Null when the command is not a ServiceCommand<PauseAgentCommandArgs> or has
                    // no args, as with a parameterless PauseAgentCommand; the fallback pauses for
                    // 20 minutes with the command id as reason.
                    if (args == null)
                    {
                        LogMessage(LogMessageType.Warning, 
                            $"AgentPauseCommandHandler - " +
                            $"The command '{command.CommandId}' has no command args.");
                        args = new PauseAgentCommandArgs { Reason = $"{command.CommandId}", PauseDuration = TimeSpan.FromMinutes(20) };
                    }

                    PauseAgent(args);
                }
                else
                {
                    var args = command.GetCommandArgs<ResumeAgentCommandArgs>();
                    // Args are replaced when missing and also when Reason is null or empty, so the
                    // resumed event carries a non-empty reason.
                    if (string.IsNullOrEmpty(args?.Reason))
                    {
                        LogMessage(LogMessageType.Warning,
                            $"AgentPauseCommandHandler - " +
                            $"The command '{command.CommandId}' has no command args or a reason was not provided.");

                        args = new ResumeAgentCommandArgs { Reason = $"{command.CommandId}" };
                    }

                    ResumeAgent(args);
                }
                    
            } catch (Exception ex)
            {
                // Failures in either branch are logged against the command and not rethrown to the
                // distributor.
                LogException(command, ex);
            }
        }

        void PauseAgent(PauseAgentCommandArgs args)
        {
            try
            {
                // A later pause replaces the auto-resume timer of an earlier one.
                _resumeTimer?.Cancel();
                LogMessage(LogMessageType.Info, $"AgentPauseCommandHandler - Pausing URL blocks...");
                // Each step is skipped silently when AppController or CommController is null, yet
                // the event below is still fired.
                AppController?.BlockedUrls?.PauseBlocks();

                LogMessage(LogMessageType.Info, $"AgentPauseCommandHandler - Pausing DNS Service blocks...");
                AppController?.CommController?.SendDnsMessage(new DisableDnsBlocksMessage());

                LogMessage(LogMessageType.Info, $"AgentPauseCommandHandler - Restoring local DNS...");
                AppController?.CommController?.SendDnsMessage(new RestoreLocalDNSMessage(false));

                Events?.FireEvent(this,
                    new AgentPausedEvent(new()
                    {
                        PauseDuration = args.PauseDuration,
                        PauseReason = args.Reason,
                        StartTime = DateTime.UtcNow
                    }));

                // Returning here leaves the agent paused until a ResumeAgent command arrives, and
                // any earlier countdown stays cancelled.
                if (!args.PauseDuration.IsValidNonZero())
                {
                    LogMessage(LogMessageType.Info, 
                        $"AgentPauseCommandHandler - " +
                        $"The Agent is paused and no valid resume value was provided. " +
                        $"The Agent must be resumed manually.");
                    return;
                }

                // The timer is cancelled by a later pause, not by a manual resume.
                var resumeTimer = _resumeTimer = new CancellationTokenSource();
                // The lambda captures the local resumeTimer, not the field, so a later pause still
                // cancels this exact delay; Task.Run returns at once, so the surrounding try never
                // sees what the task throws.
                Task.Run(async () =>
                {
                    LogMessage(LogMessageType.Info,
                        $"AgentPauseCommandHandler - " +
                        $"The Agent is paused and will resume in {args.PauseDuration}");

                    // A cancelled token makes Task.Delay throw, skipping the resume: a 20-minute
                    // pause followed five minutes later by a 10-minute pause resumes at minute 15.
                    await Task.Delay(args.PauseDuration, resumeTimer.Token);

                    LogMessage(LogMessageType.Info,
                        $"AgentPauseCommandHandler - " +
                        $"The Agent pause duration has expired.");

                    ResumeAgent(new ResumeAgentCommandArgs { Reason = "DurationExpired" });
                });
            } catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, 
                    $"AgentPauseCommandHandler::PauseAgent() threw an exception", ex);
            }
        }

        /// <summary>
        /// Undoes PauseAgent's three steps in the same order; it is reached from a ResumeAgent
        /// command or an expired pause timer.
        /// </summary>
        void ResumeAgent(ResumeAgentCommandArgs args)
        {
            try
            {
                LogMessage(LogMessageType.Info, $"AgentPauseCommandHandler - Resuming URL blocks...");
                AppController?.BlockedUrls?.ResumeBlocks();

                LogMessage(LogMessageType.Info, $"AgentPauseCommandHandler - Resuming DNS Service blocks...");
                AppController?.CommController?.SendDnsMessage(new EnableDnsBlocksMessage());

                LogMessage(LogMessageType.Info, $"AgentPauseCommandHandler - Switching local DNS...");
                AppController?.CommController?.SendDnsMessage(new SwitchLocalDNSMessage(true));

                Events?.FireEvent(this, new AgentPauseResumedEvent(new()
                {
                    ResumeReason = args.Reason
                }));
            } catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    $"AgentPauseCommandHandler::ResumeAgent() threw an exception", ex);
            }
        }
    }
}
