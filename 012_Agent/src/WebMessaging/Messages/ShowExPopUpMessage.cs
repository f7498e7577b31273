/*
 * Message of type ELSAVEX_EXPOPUP_SHOW carrying an ExPopShowPayload, built either empty or around
 * a given payload, and registered through AddFactory.
 */
using Agent.WebMessaging.Messages.MessagePayloads;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class ShowExPopUpMessage : WSPayloadMessage<ExPopShowPayload>
{
    static ShowExPopUpMessage()
    {
        AddFactory<ShowExPopUpMessage>();
    }

    public ShowExPopUpMessage() : base(WSMessageType.ELSAVEX_EXPOPUP_SHOW)
    {
    }
    public ShowExPopUpMessage(ExPopShowPayload payload) : base(WSMessageType.ELSAVEX_EXPOPUP_SHOW, payload)
    {
    }
}
