/*
 * Message of type ELSAVEX_EXPOPUP_CLOSED carrying the ExPopShowPayload type that
 * ShowExPopUpMessage also uses, built empty or around a given payload.
 */
using Agent.WebMessaging.Messages.MessagePayloads;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class ExPopUpCloseMessage : WSPayloadMessage<ExPopShowPayload>
{
    static ExPopUpCloseMessage()
    {
        AddFactory<ExPopUpCloseMessage>();
    }

    public ExPopUpCloseMessage() : base(WSMessageType.ELSAVEX_EXPOPUP_CLOSED)
    {
    }
    public ExPopUpCloseMessage(ExPopShowPayload payload) : base(WSMessageType.ELSAVEX_EXPOPUP_CLOSED, payload)
    {
    }
}
