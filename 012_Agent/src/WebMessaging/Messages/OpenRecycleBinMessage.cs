/*
 * Payload-free message of type ELSAVEX_OPEN_RECYCLE_BIN, registered with AddFactory when the type
 * is first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class OpenRecycleBinMessage : WSMessage
{
    static OpenRecycleBinMessage()
    {
        AddFactory<OpenRecycleBinMessage>();
    }

    public OpenRecycleBinMessage() : base(WSMessageType.ELSAVEX_OPEN_RECYCLE_BIN)
    {
    }
}
