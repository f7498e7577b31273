/*
 * Message of type ELSAVEX_SPLASH_SHOWN carrying UserWindowSettings, built either empty or around a
 * given value, and registered through AddFactory.
 */
using Agent.Services;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class SplashShownMessage : WSPayloadMessage<UserWindowSettings>
{
    static SplashShownMessage()
    {
        AddFactory<SplashShownMessage>();
    }

    public SplashShownMessage() : base(WSMessageType.ELSAVEX_SPLASH_SHOWN)
    {
    }
    public SplashShownMessage(UserWindowSettings payload) : base(WSMessageType.ELSAVEX_SPLASH_SHOWN, payload)
    {
    }
}
