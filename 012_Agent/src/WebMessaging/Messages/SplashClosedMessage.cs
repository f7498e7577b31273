/*
 * Message of type ELSAVEX_SPLASH_CLOSED carrying UserWindowSettings, built either empty or around
 * a given value, and registered through AddFactory.
 */
using Agent.Services;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class SplashClosedMessage : WSPayloadMessage<UserWindowSettings>
{
    static SplashClosedMessage()
    {
        AddFactory<SplashClosedMessage>();
    }

    public SplashClosedMessage() : base(WSMessageType.ELSAVEX_SPLASH_CLOSED)
    {
    }
    public SplashClosedMessage(UserWindowSettings payload) : base(WSMessageType.ELSAVEX_SPLASH_CLOSED, payload)
    {
    }
}
