/*
 * Answers three app-settings requests from the web messaging channel. Get replies with a payload
 * message wrapping the current settings, refresh starts a background settings update for the
 * current channel, and show serializes the settings to JSON and hands the text to ShowExternal.
 * Each callback logs the incoming message, turns any exception into an error reply through
 * GetExceptionErrorMessageResponse, and passes its reply, which may be null, to Continue.
 */
using System;
using System.Threading.Tasks;
using Agent.Messaging.MessageHandlers;
using Agent.State.Registry;
using Agent.WebMessaging.Messages;
using Torvabex.Client.Common.Extensions;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK.Model;

namespace Agent.WebMessaging.MessageHandlers;

internal class AppSettingsMessageHandler : ElsavexAgentMessageHandler
{
    /// <summary>
    /// A static constructor runs once, just before the type is first used, so the AddFactory
    /// registration happens at that moment rather than at program start.
    /// </summary>
    static AppSettingsMessageHandler()
    {
        AddFactory<AppSettingsMessageHandler>();
    }
    
    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_APP_SETTINGS_GET, OnGetAppSettings);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_APP_SETTINGS_REFRESH, OnRefreshAppSettings);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_APP_SETTINGS_SHOW, OnShowAppSettings);
    }

    private MessageCallbackResult OnGetAppSettings(WSMessage message, object? context)
    {
        WSMessage? returnMessage = null;
        try
        {
            LogMessageReceived(nameof(AppSettingsMessageHandler), message);
            // If AppController is null the payload is simply null, while a null AppSettings throws
            // here and so becomes an error reply.
            returnMessage = new WSPayloadMessage<ApplicationSettings>(WSMessageType.ELSAVEX_APP_SETTINGS, 
                AppController?.AppSettings.CurrentSettings);
        } catch (Exception e)
        {
                returnMessage= GetExceptionErrorMessageResponse(message, e);
        }
        return Continue(returnMessage);
    }

    private MessageCallbackResult OnRefreshAppSettings(WSMessage message, object? context)
    {
        WSMessage? returnMessage = null;
        try
        {
            LogMessageReceived(nameof(AppSettingsMessageHandler), message);

            // The refresh is not awaited, so the callback returns at once with a null reply and a
            // refresh failure never reaches the sender; it is only logged inside the task.
            Task.Run(async () =>
            {
                try
                {
                    await AppController?.SettingsManager?.UpdateAppSettings(ElsavexAgentRegState.CurrentChannel, true)!;
                } catch (Exception e)
                {
                    Logger.LogException(this, $"{nameof(AppSettingsMessageHandler)} - error caught refrshing app settings", e);
                }
            });
        } catch (Exception e)
        {
            returnMessage = GetExceptionErrorMessageResponse(message, e);
        }
        return Continue(returnMessage);
    }

    private MessageCallbackResult OnShowAppSettings(WSMessage message, object? context)
    {
        WSMessage? returnMessage = null;
        try
        {
            LogMessageReceived(nameof(AppSettingsMessageHandler), message);
            var appSettings = AppController?.AppSettings;
            if (appSettings == null)
            {
                // Throwing sends a missing settings object down the same error-reply path as any
                // other failure.
                throw new Exception($"{nameof(AppSettingsMessageHandler)} - App settings are null");
            }
            appSettings.ToJson().ShowExternal(true);
        } catch (Exception e)
        {
            returnMessage= GetExceptionErrorMessageResponse(message, e);
        }
        return Continue(returnMessage);
    }
}
