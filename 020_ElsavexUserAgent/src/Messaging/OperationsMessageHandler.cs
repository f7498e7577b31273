/*
 * Subscribes to agent operation messages and turns each one into a UI or app action: shutdown,
 * pause and resume menu state, showing or hiding the console, forwarded console log lines, scan
 * state, and internet and VPN status. Paired message types share one callback that branches on
 * MessageType, and the two internet-status types run identical logic. Every callback catches and
 * logs its own exceptions and returns Continue whatever happens. Shutdown is the only action
 * handed off to the dispatcher instead of run inline.
 */
using Agent.State.Registry.Snapshots;
using Agent.WebMessaging.Messages;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Network;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.UserAgent.Messaging.Messages;
using Elsavex.UserAgent.WebMessaging.BaseClass;

namespace Elsavex.UserAgent.Messaging;

internal class OperationsMessageHandler : UserAgentMessageHandler
{
    static OperationsMessageHandler()
    {
        // Registers this handler type with the App handler factory once, before the type is first
        // used.
        WSMessageHandler<App>.AddFactory<OperationsMessageHandler>();
    }
    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.USER_AGENT_SHUTDOWN, OnShutdownMessage);

        // Resumed and paused share one callback, which tells them apart by MessageType.
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_AGENT_RESUMED, OnAgentPauseResumed);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_AGENT_PAUSED, OnAgentPauseResumed);

        registrar.MessageSubscribe(WSMessageType.USER_AGENT_CONSOLE_SHOW, OnShowHideConsole);
        registrar.MessageSubscribe(WSMessageType.USER_AGENT_CONSOLE_HIDE, OnShowHideConsole);
        registrar.MessageSubscribe(WSMessageType.USER_AGENT_CONSOLE_MESSAGE, OnConsoleMessage);

        registrar.MessageSubscribe(WSMessageType.ELSAVEX_SCAN_STATUS, OnAgentScanStatus);

        // A change notification and a plain status reply both update the connection and VPN state
        // in the same way.
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_INTERNET_STATUS_CHANGED, OnInternetStatusChanged);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_INTERNET_STATUS, OnInternetStatus);
    }

    /// <summary>
    /// Maps the snapshot's AnyScansActive flag to the UX scan state. A null payload is logged as an
    /// error and ignored, so the scan state shown stays unchanged.
    /// </summary>
    private MessageCallbackResult OnAgentScanStatus(WSMessage message, object arg2)
    {
        try
        {
            LogMessageReceived(message);

            // The Snapshot Type message should be unwrapped automatically, based on the type of concrete class that's registered for this message type.
            // Since this is a per-InstanceType solution, there will be isolated hoepfully enough to not cause narrowing issues.
            ElsavexStatusStateSnapshot? payload = message.GetPayload<ElsavexStatusStateSnapshot>();

            if(payload == null)
            {
                LogError($"Message payload for {message.MessageType} is null. Ignoring.", null);
                return WSMessageHandler.Continue();
            }

            if (payload.AnyScansActive)
            {
                UxController?.ScanState(true);
            }
            else
            {
                UxController?.ScanState(false);
            }
        }
        catch(Exception ex)
        {
            LogException(message, ex);
        }
        return WSMessageHandler.Continue();
    }

    /// <summary>
    /// Only the show and hide types act; any other type routed here just gets logged and continues.
    /// </summary>
    private MessageCallbackResult OnShowHideConsole(WSMessage message, object arg2)
    {
        try
        {
            LogMessageReceived(message);

            // the Type is theactual payload, not the message itself
            if (message.MessageType == WSMessageType.USER_AGENT_CONSOLE_SHOW)
                App.ShowConsole();
            else if (message.MessageType == WSMessageType.USER_AGENT_CONSOLE_HIDE)
                App.HideConsole();

        }
        catch (Exception ex)
        {
            LogException(message, ex);
        }
        return WSMessageHandler.Continue();
    }

    /// <summary>
    /// Resumed means the agent is running, so the menu offers Pause; paused means the menu offers
    /// Resume. The two checks are independent, and any other type changes nothing.
    /// </summary>
    private MessageCallbackResult OnAgentPauseResumed(WSMessage message, object context)
    {
        try
        {
            LogMessageReceived(message);

            if (message.MessageType == WSMessageType.ELSAVEX_AGENT_RESUMED)
                MessageEnvironment.UxController.MakePauseAvailable();
            if(message.MessageType == WSMessageType.ELSAVEX_AGENT_PAUSED)
                MessageEnvironment.UxController.MakeResumeAvailable();
        }
        catch (Exception ex)
        {
            LogException(message, ex);
        }
        return WSMessageHandler.Continue();
    }

    private MessageCallbackResult OnShutdownMessage(WSMessage message, object context)
    {
        try
        {
            LogMessageReceived(message);
            // BeginInvoke queues the shutdown on the dispatcher and does not wait for it, so this
            // callback returns Continue before the environment shuts down.
            MessageEnvironment.Dispatcher.BeginInvoke(() => MessageEnvironment.Shutdown());
        }
        catch (Exception ex)
        {
            LogException(message, ex);
        }
        return WSMessageHandler.Continue();
    }

    /// <summary>
    /// Builds one console line from the payload and forwards it with the payload's level and time.
    /// This callback does not log receipt of the message first.
    /// </summary>
    private MessageCallbackResult OnConsoleMessage(WSMessage message, object context)
    {
        try
        {
            // The Payload is the actual console message
            UserAgentConsoleMessagePayload? payload = message.GetPayload<UserAgentConsoleMessagePayload>();

            if (payload == null)
            {
                // The exception is caught just below, so a missing payload ends up logged through
                // LogException and nothing is forwarded.
                throw new Exception($"No Payload was found for message{message.MessageType}");
            }

            string logMessage = payload.Message;

            // Exception text is appended only when present. For example, Message "Failed" with
            // ExceptionString "IOException" becomes "Failed \r\n EXCEPTION: IOException".
            if(String.IsNullOrEmpty(payload.ExceptionString) == false)
            {
                logMessage = $"{logMessage} \r\n EXCEPTION: {payload.ExceptionString}";
            }

            //forward the message to the console
            MessageEnvironment?.LogConsoleMessage(new()
            {
                Message = logMessage,
                MessageLevel = payload.MessageLevel,
                MessageTime = payload.MessageTime
            });
        }
        catch (Exception ex)
        {
            LogException(message, ex);
        }
        return WSMessageHandler.Continue();
    }

    /// <summary>
    /// Connected maps to true and every other InternetStatus value maps to false. The VPN flags are
    /// passed on afterwards whatever the connection result.
    /// </summary>
    private MessageCallbackResult OnInternetStatusChanged(WSMessage message, object context)
    {
        try
        {
            LogMessageReceived(message);

            AgentNetworkStatus? payload = message.GetPayload<AgentNetworkStatus>();
            if (payload == null)
            {
                // Thrown and caught in this method, so a missing payload is logged and leaves the
                // connection and VPN state unchanged.
                throw new Exception($"No Payload was found for message{message.MessageType}");
            }

            // We have internet:
            if (payload.CurrentInternetStatus == InternetStatus.Connected)
            {
                UxController?.ConnectionValidation(true);
            }
            else
            {
                UxController?.ConnectionValidation(false);
            }

            // The VPN validation gets both flags together, so the controller sees whether a VPN is
            // up and whether it can be switched.
            UxController?.SupportedVpnValidation(payload.IsVpnConnected, payload.IsVpnSwitchable);
        }
        catch (Exception ex)
        {
            LogException(message, ex);
        }
        return WSMessageHandler.Continue();
    }

    /// <summary>
    /// Same handling as OnInternetStatusChanged, applied to the plain status message.
    /// </summary>
    private MessageCallbackResult OnInternetStatus(WSMessage message, object context)
    {
        try
        {
            LogMessageReceived(message);

            AgentNetworkStatus? payload = message.GetPayload<AgentNetworkStatus>();
            if (payload == null)
            {
                throw new Exception($"No Payload was found for message{message.MessageType}");
            }

            // We have internet:
            if (payload.CurrentInternetStatus == InternetStatus.Connected)
            {
                UxController?.ConnectionValidation(true);
            }
            else
            {
                UxController?.ConnectionValidation(false);
            }

            UxController?.SupportedVpnValidation(payload.IsVpnConnected, payload.IsVpnSwitchable);
        }
        catch (Exception ex)
        {
            LogException(message, ex);
        }
        return WSMessageHandler.Continue();
    }
}
