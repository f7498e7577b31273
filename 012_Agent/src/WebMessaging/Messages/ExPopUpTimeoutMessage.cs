/*
 * Message of type ELSAVEX_EXPOPUP_TIMEOUT carrying the ExPopShowPayload type that
 * ShowExPopUpMessage also uses, built empty or around a given payload.
 */
using Agent.WebMessaging.Messages.MessagePayloads;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class ExPopUpTimeoutMessage : WSPayloadMessage<ExPopShowPayload>
{
    static ExPopUpTimeoutMessage()
    {
        AddFactory<ExPopUpTimeoutMessage>();
    }

    public ExPopUpTimeoutMessage() : base(WSMessageType.ELSAVEX_EXPOPUP_TIMEOUT)
    {
    }
    public ExPopUpTimeoutMessage(ExPopShowPayload payload) : base(WSMessageType.ELSAVEX_EXPOPUP_TIMEOUT, payload)
    {
    }
}
