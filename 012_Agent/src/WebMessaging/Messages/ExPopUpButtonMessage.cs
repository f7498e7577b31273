/*
 * Message of type ELSAVEX_EXPOPUP_BUTTON_PRESSED carrying ExPopUpButtonActionEventData, built
 * either empty or around a given payload, and registered through AddFactory.
 */
using Agent.AppEvents.EventData;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class ExPopUpButtonMessage : WSPayloadMessage<ExPopUpButtonActionEventData>
{
    static ExPopUpButtonMessage()
    {
        AddFactory<ExPopUpButtonMessage>();
    }

    public ExPopUpButtonMessage() : base(WSMessageType.ELSAVEX_EXPOPUP_BUTTON_PRESSED)
    {
    }
    public ExPopUpButtonMessage(ExPopUpButtonActionEventData payload) : base(WSMessageType.ELSAVEX_EXPOPUP_BUTTON_PRESSED, payload)
    {
    }
}
