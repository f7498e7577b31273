/*
 * Receives five user-agent message types: show browser, open recycle bin, show splash, show pop-up
 * and DNS-changed-externally. Most callbacks log receipt, read the payload and pass it to the UX
 * controller if one is set. A thrown exception becomes an error response. Every callback returns
 * Continue with the response, which stays null when nothing went wrong.
 */
using Torvabex.Client.Common.DHQ;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.UserAgent.WebMessaging.BaseClass;
using Agent.Services;
using Agent.WebMessaging.Messages.MessagePayloads;
using Elsavex.UserAgent.WebMessaging.Messages;
using Agent.WebMessaging.Messages;
using System.Diagnostics;

namespace Elsavex.UserAgent.WebMessaging;

[LanraVik.One.MessageHandlerAttribute.WSMessageHandlerAttribute(typeof(App))]
internal class UaShowExternalMessageHandler : UserAgentMessageHandler
{
    /// <summary>
    /// Registers this handler's factory with WSMessageHandler&lt;App&gt; the first time the type is
    /// used.
    /// </summary>
    static UaShowExternalMessageHandler()
    {
        WSMessageHandler<App>.AddFactory<UaShowExternalMessageHandler>();
    }

    /// <summary>
    /// This method must be defined in all handlers in which you use this.MessageSubscribe() to register message call backs
    /// </summary>
    /// <param name="registrar"></param>
    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        // Each type constant here must equal the one its message class passes to the base
        // constructor, or the callback is never paired with that message.
        registrar.MessageSubscribe(WSMessageType.USER_AGENT_SHOW_BROWSER, OnShowBrowserMessage);
        registrar.MessageSubscribe(WSMessageType.USER_AGENT_OPEN_RECYCLE_BIN, OnUaOpenRecycleBin);
        registrar.MessageSubscribe(WSMessageType.USER_AGENT_SHOW_SPLASH, OnShowSplash);
        registrar.MessageSubscribe(WSMessageType.USER_AGENT_EXPOPUP_SHOW, OnShowExPopUp);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_DNS_CHANGED_EXTERNALLY, OnDnsChangedExternally);
    }
    
    private MessageCallbackResult OnShowBrowserMessage(WSMessage message, object? context)
    {

        WSMessage? responseMessage = null;

        try
        {
            LogMessageReceived(message);

            var payload = message.GetPayload<BrowserMessagePayload>();

            if (payload == null)
            {
                responseMessage = GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                // The parse result is ignored. A null or unrecognised browser name leaves browser
                // at default(Browsers), and the launch still goes ahead.
                Enum.TryParse<Browsers>(payload.PreferredBrowser, out var browser);
                // With no controller the call is skipped and the handler still replies with no
                // error.
                UxController?.LaunchBrowser(payload.Url, payload.QueryArgs, browser, payload.NewWindow);                
            }
        }
        catch (Exception ex)
        {
            responseMessage = GetExceptionErrorMessageResponse(message, ex);
        }

        return Continue(responseMessage);
        
    }

    private MessageCallbackResult OnUaOpenRecycleBin(WSMessage message, object? caller)
    {
        WSMessage? responseMessage = null;        

        // Asks explorer.exe to open the shell:RecycleBinFolder location. This callback reads no
        // payload and logs nothing; a failure to start the process becomes an error response.
        try
        {
            // Open the Recycle Bin
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "shell:RecycleBinFolder",
            });
        }
        catch (Exception ex)
        {
            responseMessage = GetExceptionErrorMessageResponse(message, ex);
        }

        return Continue(responseMessage);
    }

    private MessageCallbackResult OnShowSplash(WSMessage message, object? caller)
    {

        WSMessage? responseMessage = null;

        // Read before the try block, so an exception from GetPayload leaves this method instead of
        // becoming an error response. A null payload is passed on unchecked.
        UserWindowSettings payload = message.GetPayload<UserWindowSettings>();

        try
        {
            LogMessageReceived(message);

            UxController?.OnSplashShow(payload);            
        }
        catch (Exception ex)
        {
            responseMessage = GetExceptionErrorMessageResponse(message, ex);
        }

        return Continue(responseMessage);
        
    }

    private MessageCallbackResult OnShowExPopUp(WSMessage message, object? caller)
    {

        WSMessage? responseMessage = null;

        try
        {
            LogMessageReceived(message);

            var payload = message.GetPayload<ExPopShowPayload>();

            if(payload == null)
            {
                responseMessage = GetNoPayloadFoundMessageResponse(message);
            }
            else
            {                
                UxController?.OnExPopUpShowRequest(payload);
            }
        }
        catch (Exception ex)
        {
            responseMessage = GetExceptionErrorMessageResponse(message, ex);
        }

        return Continue(responseMessage);

    }

    private MessageCallbackResult OnDnsChangedExternally(WSMessage message, object? caller)
    {

        WSMessage? responseMessage = null;

        try
        {
            LogMessageReceived(message);

            // A missing payload, or a missing flag, counts as false.
            var payload = message.GetPayload<Torvabex.DNS.Service.Messages.DnsChangedExternallyPayload>()?.ChangedExternally ?? false;

            UxController?.SetDnsSwitchedExternally(payload);
        }
        catch (Exception ex)
        {
            responseMessage = GetExceptionErrorMessageResponse(message, ex);
        }

        return Continue(responseMessage);

    }
}
