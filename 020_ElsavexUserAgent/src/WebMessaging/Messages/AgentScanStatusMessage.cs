/*
 * Declares the user agent's message types. Each class registers its factory in a static
 * constructor. Its parameterless constructor fixes the WSMessageType, and the payload constructor
 * also attaches a typed body. The payload classes carry scan status, network status, browser
 * launch details, window settings or pop-up data. The shutdown, console show/hide and recycle-bin
 * messages carry none.
 */
using Agent.State.Registry.Snapshots;
using LanraVik.One.MessageLib.Messaging;

namespace Elsavex.UserAgent.WebMessaging.Messages;

public class AgentScanStatusMessage : WSPayloadMessage<ElsavexStatusStateSnapshot>
{
    /// <summary>
    /// A static constructor runs once, before the first instance is created or a static member is
    /// used, so the factory is registered only after this type is first touched.
    /// </summary>
    static AgentScanStatusMessage()
    {
        AddFactory<AgentScanStatusMessage>();
    }

    public AgentScanStatusMessage() : base(WSMessageType.ELSAVEX_SCAN_STATUS)
    {
    }
    public AgentScanStatusMessage(ElsavexStatusStateSnapshot payload) : base(WSMessageType.ELSAVEX_SCAN_STATUS, payload)
    {
    }
}

/// <summary>
/// Shares its payload type with InternetStatusChangedMessage; only the message type constant tells
/// the two apart.
/// </summary>
public class InternetStatusMessage : WSPayloadMessage<Torvabex.Client.Common.Network.AgentNetworkStatus>
{
    static InternetStatusMessage()
    {
        AddFactory<InternetStatusMessage>();
    }

    public InternetStatusMessage() : base(WSMessageType.ELSAVEX_INTERNET_STATUS)
    {
    }
    public InternetStatusMessage(Torvabex.Client.Common.Network.AgentNetworkStatus payload) : base(WSMessageType.ELSAVEX_INTERNET_STATUS, payload)
    {
    }
}

/// <summary>
/// Uses ELSAVEX_INTERNET_STATUS_CHANGED, which is distinct from the plain status type above, so a
/// receiver can react separately to a change.
/// </summary>
public class InternetStatusChangedMessage : WSPayloadMessage<Torvabex.Client.Common.Network.AgentNetworkStatus>
{
    static InternetStatusChangedMessage()
    {
        AddFactory<InternetStatusChangedMessage>();
    }

    public InternetStatusChangedMessage() : base(WSMessageType.ELSAVEX_INTERNET_STATUS_CHANGED)
    {
    }
    public InternetStatusChangedMessage(Torvabex.Client.Common.Network.AgentNetworkStatus payload) : base(WSMessageType.ELSAVEX_INTERNET_STATUS_CHANGED, payload)
    {
    }
}

/// <summary>
/// No payload; the message type alone carries the meaning.
/// </summary>
public class UserAgentShutdownMessage : WSMessage
{
    static UserAgentShutdownMessage()
    {
        AddFactory<UserAgentShutdownMessage>();
    }

    public UserAgentShutdownMessage() : base(WSMessageType.USER_AGENT_SHUTDOWN)
    {
    }
}

/// <summary>
/// Its payload supplies the URL, query arguments, preferred browser name and new-window flag read
/// by OnShowBrowserMessage.
/// </summary>
public class UaShowBrowserMessage : WSPayloadMessage<Agent.WebMessaging.Messages.BrowserMessagePayload>
{
    static UaShowBrowserMessage()
    {
        AddFactory<UaShowBrowserMessage>();
    }

    public UaShowBrowserMessage() : base(WSMessageType.USER_AGENT_SHOW_BROWSER)
    {
    }
    public UaShowBrowserMessage(Agent.WebMessaging.Messages.BrowserMessagePayload payload) : base(WSMessageType.USER_AGENT_SHOW_BROWSER, payload)
    {
    }
}

/// <summary>
/// Show and hide console are separate payload-free types rather than one message with a flag.
/// </summary>
public class UaShowConsoleMessage : WSMessage
{
    static UaShowConsoleMessage()
    {
        AddFactory<UaShowConsoleMessage>();
    }

    public UaShowConsoleMessage() : base(WSMessageType.USER_AGENT_CONSOLE_SHOW)
    {
    }
}

public class UaHideConsoleMessage : WSMessage
{
    static UaHideConsoleMessage()
    {
        AddFactory<UaHideConsoleMessage>();
    }

    public UaHideConsoleMessage() : base(WSMessageType.USER_AGENT_CONSOLE_HIDE)
    {
    }
}

public class UaOpenRecycleBinMessage : WSMessage
{
    static UaOpenRecycleBinMessage()
    {
        AddFactory<UaOpenRecycleBinMessage>();
    }

    /// <summary>
    /// The type is USER_AGENT_OPEN_RECYCLE_BIN; it must match the value used when subscribing, or
    /// the handler never sees the message.
    /// </summary>
    public UaOpenRecycleBinMessage() : base(WSMessageType.USER_AGENT_OPEN_RECYCLE_BIN)
    {
    }
}

/// <summary>
/// Carries UserWindowSettings, which the handler passes unchanged to the controller's splash
/// display.
/// </summary>
public class UaShowSplashMessage : WSPayloadMessage<Agent.Services.UserWindowSettings>
{
    static UaShowSplashMessage()
    {
        AddFactory<UaShowSplashMessage>();
    }

    public UaShowSplashMessage() : base(WSMessageType.USER_AGENT_SHOW_SPLASH)
    {
    }
    public UaShowSplashMessage(Agent.Services.UserWindowSettings payload) : base(WSMessageType.USER_AGENT_SHOW_SPLASH, payload)
    {
    }
}

/// <summary>
/// Carries an ExPopShowPayload. The handler answers with a no-payload response when this body is
/// missing.
/// </summary>
public class UaShowExPopUpMessage : WSPayloadMessage<Agent.WebMessaging.Messages.MessagePayloads.ExPopShowPayload>
{
    static UaShowExPopUpMessage()
    {
        AddFactory<UaShowExPopUpMessage>();
    }

    public UaShowExPopUpMessage() : base(WSMessageType.USER_AGENT_EXPOPUP_SHOW)
    {
    }
    public UaShowExPopUpMessage(Agent.WebMessaging.Messages.MessagePayloads.ExPopShowPayload payload) : base(WSMessageType.USER_AGENT_EXPOPUP_SHOW, payload)
    {
    }
}
