/*
 * Message of type ELSAVEX_AGENT_SHOWUI whose payload holds a reason, a log-in flag and a preferred
 * browser.
 */
using Torvabex.Client.Common.DHQ;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class ShowUIMessage : WSPayloadMessage<ShowUIMessagePayload>
{
    static ShowUIMessage()
    {
        AddFactory<ShowUIMessage>();
    }

    public ShowUIMessage() : base(WSMessageType.ELSAVEX_AGENT_SHOWUI)
    {
    }
    public ShowUIMessage(ShowUIMessagePayload payload) : base(WSMessageType.ELSAVEX_AGENT_SHOWUI, payload)
    {
    }
    /// <summary>
    /// Builds the payload from the two arguments; PreferredBrowser keeps the payload default of
    /// Browsers.None.
    /// </summary>
    public ShowUIMessage(string reason, bool loginUser) : base(WSMessageType.ELSAVEX_AGENT_SHOWUI)
    {
        Payload = new ShowUIMessagePayload()
        {
            Reason = reason,
            LoginUser = loginUser
        };
    }
}

public class ShowUIMessagePayload
{
    public ShowUIMessagePayload()
    {
        // A payload created without values gets Reason "TestHarness", LoginUser true and no
        // preferred browser.
        Reason = "TestHarness";
        LoginUser = true;
        PreferredBrowser = Browsers.None;
    }

    public string Reason { get; set; }
    public bool LoginUser { get; set; }
    public Browsers PreferredBrowser { get; set; }
}
