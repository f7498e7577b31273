/*
 * Lets web-socket clients list and end managed processes, both in general and those of the
 * remote-control software type. List requests reply at once with a ManagedProcessState, which is
 * null when AppController.ManagedProcesses is null. Kill requests run in a background task. The
 * handler first takes the message token off the request and returns with no reply. The task later
 * sends a ManagedProcessKillResultsMessage with that token over the connection the request arrived
 * on, so the late result can be matched to its request.
 */
#region

using Agent.ManagedProcesses;
using Agent.Messaging.MessageHandlers;
using Agent.WebMessaging.Messages;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using Torvabex.Client.Cloud.AOData;

#endregion

namespace Agent.WebMessaging.MessageHandlers;

internal class ManagedProcessMessageHandler : ElsavexAgentMessageHandler
{
    /// <summary>
    /// Runs once, before the class is first used, and passes this handler type to
    /// WSMessageHandler&lt;App&gt;.AddFactory.
    /// </summary>
    static ManagedProcessMessageHandler()
    {
        WSMessageHandler<App>.AddFactory<ManagedProcessMessageHandler>();
    }

    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_MANAGED_PROCESSES_GET, OnGetManagedProcesses);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_MANAGED_PROCESS_KILL, OnKillManagedProcesses);

        registrar.MessageSubscribe(WSMessageType.ELSAVEX_REMOTE_CONTROL_SOFTWARE_KILL, OnKillRemoteControlSoftware);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_REMOTE_CONTROL_SOFTWARE_GET, OnGetRemoteControlSoftware);
    }

    private MessageCallbackResult OnGetRemoteControlSoftware(WSMessage message, object context)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);
            // Asks GetManagedProcessType for the RemoteControlSoftware flag, not for the whole
            // managed process state.
            response = new WSPayloadMessage<ManagedProcessState>(WSMessageType.ELSAVEX_REMOTE_CONTROL_SOFTWARE,
                AppController.ManagedProcesses?.GetManagedProcessType(AOSoftwareTypeFlag.RemoteControlSoftware));
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }
    private MessageCallbackResult OnKillRemoteControlSoftware(WSMessage message, object context)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);

            var payload = message.GetPayload<KillRemoteControlSoftwareMessagePayload>();
            if (payload == null)
            {
                response = GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                // The token is saved and then cleared on the request before the task starts. The
                // result message sent later carries the saved token instead.
                var token = message.MessageToken;
                message.MessageToken = null;

                Task.Run(async () =>
                {
                    try
                    {
                        // Runs synchronously inside the task. killResults is null when
                        // ManagedProcesses is null, and that null is still wrapped and sent.
                        var killResults = AppController.ManagedProcesses?.KillAllRemoteControlSoftware(
                            payload.InstanceId, payload.KillProcessTree, payload.BlockFromRunning, payload.BlockTag);

                        // Results are sent only when the context is a ConnectionContext. Otherwise
                        // the kill still happens, but nothing is sent back.
                        if (context != null && context is ConnectionContext ctx)
                        {
                            await ctx.SendMessageAsync(new ManagedProcessKillResultsMessage(killResults) { MessageToken = token });
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions from the kill or the send are only logged, because the
                        // handler has already returned with no response.
                        LogException(nameof(ManagedProcessMessageHandler), message, e);
                    }
                });
            }
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }

    private MessageCallbackResult OnKillManagedProcesses(WSMessage message, object context)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);

            var payload = message.GetPayload<KillManagedProccessMessagePayload>();
            if (payload == null)
            {
                response = GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                // Same token handoff as the remote-control kill: the request loses its token, and
                // only the later result message carries it.
                var token = message.MessageToken;
                message.MessageToken = null;

                Task.Run(async () =>
                {
                    try
                    {
                        // Passes the path, the instance id and the four flags straight to
                        // KillManagedProcess, which decides which processes end and whether they
                        // are blocked.
                        var killResults = AppController.ManagedProcesses?.KillManagedProcess(
                            payload.FilePathName, payload.InstanceId, payload.KillProcessTree, payload.KillAllInstances,
                            payload.BlockFromRunning, payload.BlockTag);

                        if (context != null && context is ConnectionContext ctx)
                        {
                            await ctx.SendMessageAsync(new ManagedProcessKillResultsMessage(killResults) { MessageToken = token });
                        }
                    }
                    catch (Exception e)
                    {
                        LogException(nameof(ManagedProcessMessageHandler), message, e);
                    }
                });
            }
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }


    /// <summary>
    /// Returns the full managed process state, without the type flag used for remote-control
    /// software.
    /// </summary>
    private MessageCallbackResult OnGetManagedProcesses(WSMessage message, object arg2)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);
            response = new WSPayloadMessage<ManagedProcessState>(WSMessageType.ELSAVEX_MANAGED_PROCESSES,
                AppController.ManagedProcesses?.GetManagedProcesses());
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }
}
