/*
 * Handles agent control messages, with each subscribed type mapped to one callback. A callback
 * logs receipt and may read a typed payload. It then logs text, fires an app event or service
 * command, queries the DNS side, reports agent state, shuts the app down, or asks the user agent
 * to show or hide its console. Every callback follows the same pattern: the work runs inside a
 * try, and a missing payload or any exception becomes a response message. That message, or null,
 * is returned through Continue. Reading live blocks is a round trip: the client's token is held
 * aside and reattached to the reply built in the DNS callback.
 */
using Agent.AppEvents.Events;
using Agent.ServiceCommands;
using Agent.ServiceCommands.Commands;
using Agent.State;
using Agent.WebMessaging.Messages;
using Torvabex.Client.Common.Logging;
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.MessageLib.Messaging;

// ReSharper disable once CheckNamespace
namespace Agent.Messaging.MessageHandlers;

/// <summary>
/// Supports messages for agent operations: state, logging, external events, live blocks,
/// pause/resume, shutdown and console control.
/// </summary>
internal class ElsavexOperationsMessageHandler : ElsavexAgentMessageHandler
{
    /// <summary>
    /// The static constructor registers this handler type with AddFactory once, before the type is
    /// first used.
    /// </summary>
    static ElsavexOperationsMessageHandler()
    {
        AddFactory<ElsavexOperationsMessageHandler>();
    }

    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_AGENT_STATE_GET, OnGetAgentState);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_LOG_MESSAGE, OnLogMessage);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_FIRE_EXTERNAL_EVENT, OnFireExternalEventMessage);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_LIVE_BLOCKS_UPDATE, OnUpdateLiveBlocks);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_LIVE_BLOCKS_GET, OnGetLiveBlocks);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_AGENT_PAUSE, OnAgentPauseMessage);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_AGENT_RESUME, OnAgentResumeMessage);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_AGENT_SHUTDOWN, OnAgentShutdown);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_AGENT_CONSOLE_SHOW, OnAgentConsoleMessage);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_AGENT_CONSOLE_HIDE, OnAgentConsoleMessage);
    }

    private MessageCallbackResult OnLogMessage(WSMessage message, object? context)
    {
        WSMessage? error = null;
        try
        {
            LogMessageReceived(message);
            var payload = message.GetPayload<LogMessagePayload>();

            // A null payload produces the no-payload response instead of an exception. Otherwise
            // the payload's level picks the logger method in LogMessage.
            if (payload == null)
                error = GetNoPayloadFoundMessageResponse(message);
            else
                LogMessage(payload.Level, payload.Message);
        }
        catch (Exception e)
        {
            error = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(error);
    }

    private MessageCallbackResult OnFireExternalEventMessage(WSMessage message, object? context)
    {
        WSMessage? error = null;
        try
        {
            LogMessageReceived(message);
            var payload = message.GetPayload<ExternalEventData>();

            // If AppController or its AppEvents is null, the null-conditional chain skips
            // FireEvent and no error is set, so the message still returns Continue(null).
            if (payload == null)
                error = GetNoPayloadFoundMessageResponse(message);
            else
                AppController?.AppEvents?.FireEvent(this, new ExternalEvent(payload));
        }
        catch (Exception e)
        {
            error = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(error);
    }


    private MessageCallbackResult OnUpdateLiveBlocks(WSMessage message, object? context)
    {
        WSMessage? error = null;
        try
        {
            LogMessageReceived(message);
            // No payload is read here. The message only triggers the UpdateBlockCounts command, so
            // anything sent with it is ignored.
            ServiceCommands.FireCommand(this, ServiceCommandId.UpdateBlockCounts);
        }
        catch (Exception e)
        {
            error = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(error);
    }

    private MessageCallbackResult OnGetLiveBlocks(WSMessage message, object? context)
    {
        WSMessage? error = null;
        try
        {
            LogMessageReceived(message);
            // The client's token is kept in tempToken and cleared from the received message. The
            // DNS request gets a fresh token from CreateTokenString, and the callback puts the
            // original token back on the reply so the client can match the reply to its own
            // request.
            var tempToken = message.MessageToken;
            message.MessageToken = null; // just a temp token.

            Comm.SendDnsMessage(new GetLiveBlockRecords(false),
                WSMessage.CreateTokenString(), ws =>
                {
                    // Wraps whatever LiveBlockReport GetPayload returns, including null, in an
                    // ELSAVEX_LIVE_BLOCKS message for clients.
                    var liveBlocksList = ws.GetPayload<LiveBlockReport>();
                    var msg = new WSPayloadMessage<LiveBlockReport>(WSMessageType.ELSAVEX_LIVE_BLOCKS, liveBlocksList);
                    msg.MessageToken = tempToken;
                    Comm.SendToClients(msg);
                }, true);
        }
        catch (Exception e)
        {
            error = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(error);
    }

    private MessageCallbackResult OnGetAgentState(WSMessage message, object? arg2)
    {
        WSMessage? error = null;
        try
        {
            LogMessageReceived(message);
            // Despite the variable name, this is the success reply: the current StateManager
            // wrapped in an ELSAVEX_AGENT_STATE message, returned through Continue just like the
            // error cases.
            error = new WSPayloadMessage<AgentStateManager>(WSMessageType.ELSAVEX_AGENT_STATE, MessageEnvironment.StateManager);
        }
        catch (Exception e)
        {
            error = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(error);
    }


    private MessageCallbackResult? OnAgentPauseMessage(WSMessage message, object? caller)
    {
        WSMessage? error = null;
        try
        {
            LogMessageReceived(message);

            var args = message.GetPayload<PauseAgentCommandArgs>();

            // Because of ServiceCommands?., a null ServiceCommands drops the pause with no error
            // response. The resume handler below behaves the same way.
            if (args == null)
                error = GetNoPayloadFoundMessageResponse(message);
            else
                ServiceCommands?.FireCommand(this, new PauseAgentCommand(args));
        }
        catch (Exception e)
        {
            error = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(error);
    }

    private MessageCallbackResult? OnAgentResumeMessage(WSMessage message, object? caller)
    {
        WSMessage? error = null;
        try
        {
            LogMessageReceived(message);

            var args = message.GetPayload<ResumeAgentCommandArgs>();

            if (args == null)
                error = GetNoPayloadFoundMessageResponse(message);
            else
                ServiceCommands?.FireCommand(this, new ResumeAgentCommand(args));
        }
        catch (Exception e)
        {
            error = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(error);
    }

    private MessageCallbackResult OnAgentShutdown(WSMessage message, object? arg2)
    {
        WSMessage? error = null;
        try
        {
            LogMessageReceived(message);

            // Passes 0 to ShutdownApp. If that call returns normally, Continue(null) below still
            // runs.
            MessageEnvironment.ShutdownApp(0);
        }
        catch (Exception e)
        {
            error = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(error);
    }

    private MessageCallbackResult OnAgentConsoleMessage(WSMessage message, object? arg2)
    {
        WSMessage? error = null;
        try
        {
            LogMessageReceived(message);

            // Only the two console types are subscribed to this callback, so a message of any
            // other type would match neither branch and do nothing.
            if (message.MessageType == WSMessageType.ELSAVEX_AGENT_CONSOLE_SHOW)
                Task.Run(async () =>
                {
                    // This runs inside a Task.Run that is not awaited, so the handler returns at
                    // once. An exception from SendMessageAsync stays in that task and never
                    // reaches the catch below.
                    await Comm.UserAgentProxy.SendMessageAsync(new WSMessage(WSMessageType.USER_AGENT_CONSOLE_SHOW), true);
                });
            else if (message.MessageType == WSMessageType.ELSAVEX_AGENT_CONSOLE_HIDE)
                Task.Run(async () =>
                {
                    await Comm.UserAgentProxy.SendMessageAsync(new WSMessage(WSMessageType.USER_AGENT_CONSOLE_HIDE), true);
                });
        }
        catch (Exception e)
        {
            error = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(error);
    }

    /// <summary>
    /// Maps each log level to a Logger call. ElsavexLogEntry is written as an error, QAFile and
    /// Success both go to LogAllGood, and any level not listed falls back to LogInfo.
    /// </summary>
    private void LogMessage(LogMessageType level, string message)
    {
        switch (level)
        {
            case LogMessageType.Info:
                Logger.LogInfo(this, message);
                break;
            case LogMessageType.Error:
                Logger.LogError(this, message);
                break;
            case LogMessageType.Exception:
                // Called with text only, because no exception object is available from the payload
                // fields read here.
                Logger.LogException(this, message);
                break;
            case LogMessageType.Warning:
                Logger.LogWarning(this, message);
                break;
            case LogMessageType.Critical:
                Logger.LogCritical(this, message);
                break;
            case LogMessageType.QAFile:
                Logger.LogAllGood(this, message);
                break;
            case LogMessageType.ElsavexLogEntry:
                Logger.LogError(this, message);
                break;
            case LogMessageType.Verbose:
                Logger.LogVerbose(this, message);
                break;
            case LogMessageType.Success:
                Logger.LogAllGood(this, message);
                break;
            default:
                Logger.LogInfo(this, message);
                break;
        }
    }
}
