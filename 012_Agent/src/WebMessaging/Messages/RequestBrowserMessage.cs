/*
 * Message of type ELSAVEX_REQUEST_BROWSER whose payload describes a page to open, by Url or
 * NamedLocation, with optional query arguments, a new-window flag and a preferred browser.
 */
using System.Collections.Generic;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class RequestBrowserMessage : WSPayloadMessage<BrowserMessagePayload>
{
    static RequestBrowserMessage()
    {
        AddFactory<RequestBrowserMessage>();
    }

    public RequestBrowserMessage() : base(WSMessageType.ELSAVEX_REQUEST_BROWSER)
    {
    }

    public RequestBrowserMessage(BrowserMessagePayload payload) : base(WSMessageType.ELSAVEX_REQUEST_BROWSER, payload)
    {
    }
}

public class BrowserMessagePayload
{
    /// <summary>
    /// Defaults to true, so common query-string arguments are requested unless a sender turns this
    /// off.
    /// </summary>
    public bool AddCommonQueryStringArgs { get; set; } = true;
    public BrowserMessagePayload()
    {
    }

    public string? Url { get; set; }
    public string? NamedLocation { get; set; }
    public bool NewWindow { get; set; }
    public Dictionary<string, string>? QueryArgs { get; set; }
    public string? PreferredBrowser { get; set; }
}
