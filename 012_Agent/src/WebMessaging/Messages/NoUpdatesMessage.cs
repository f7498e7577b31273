/*
 * Message of type ELSAVEX_SET_NO_UPDATES whose payload is a single NoUpdates flag, false in a
 * freshly constructed NoUpdatesMessagePayload.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class NoUpdatesMessage : WSPayloadMessage<NoUpdatesMessagePayload>
{
    static NoUpdatesMessage()
    {
        AddFactory<NoUpdatesMessage>();
    }

    public NoUpdatesMessage() : base(WSMessageType.ELSAVEX_SET_NO_UPDATES)
    {
    }

    public NoUpdatesMessage(NoUpdatesMessagePayload payload) : base(WSMessageType.ELSAVEX_SET_NO_UPDATES, payload)
    {
    }
}

public class NoUpdatesMessagePayload
{
    public bool NoUpdates { get; set; }
}
