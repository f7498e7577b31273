/*
 * Base class for the user agent's message handlers. It exposes the environment's UX controller and
 * logging helpers that tag each entry with the concrete handler's type name. Derived handlers call
 * these helpers from inside their callbacks.
 */
using LanraVik.One.MessageLib.Messaging;
using Elsavex.UserAgent.Controllers;

namespace Elsavex.UserAgent.WebMessaging.BaseClass;

[LanraVik.One.MessageHandlerAttribute.WSMessageHandlerAttribute(typeof(App))]
internal class UserAgentMessageHandler : WSMessageHandler<App>
{

    /// <summary>
    /// Read from MessageEnvironment on every access rather than cached, so it reflects whatever the
    /// environment currently holds.
    /// </summary>
    public UaUxController UxController
    {
        get { return MessageEnvironment.UxController; }
    }

    /// <summary>
    /// Logs the exception before building the error reply, so the failure is recorded even when the
    /// reply is discarded.
    /// </summary>
    protected WSWebSocketErrorMessage ReportExceptionAndGetResponse(WSMessage message, Exception ex)
    {
        ReportHandlerException(message, ex);

        return GetExceptionErrorMessageResponse(message, ex);
    }

    protected void ReportHandlerException(WSMessage message, Exception ex)
    {

        string msg = $"Exception caught in message handler for WSMessage type '{message}'!";

        Logger.LogError(this, msg, ex);

    }

    protected void LogMessageReceived(WSMessage message)
    {
        // GetType().Name gives the derived class, so an entry reads like
        // "UaShowExternalMessageHandler - USER_AGENT_SHOW_SPLASH message received."
        LogMessageReceived(GetType().Name, message);
    }

    protected void LogMessageReceived(string messangeHandlerName, WSMessage message)
    {
        Logger.LogVerbose(this, $"{messangeHandlerName} - {message.MessageType} message received.", null);
    }

    protected void LogError(string msg, Exception ex)
    {
        LogError(GetType().Name, msg, ex);
    }

    protected void LogError(string messangeHandlerName, string msg, Exception ex)
    {
        Logger.LogError(this, messangeHandlerName + " - " + msg, ex);
    }

    protected void LogException(WSMessage message, Exception ex)
    {
        LogException(GetType().Name, message, ex);
    }

    protected void LogException(string messangeHandlerName, WSMessage message, Exception ex)
    {
        Logger.LogException(this, $"{messangeHandlerName} - {message.MessageType}", ex);
    }

}
