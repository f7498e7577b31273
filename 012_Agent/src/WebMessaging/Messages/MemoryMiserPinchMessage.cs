/*
 * Payload-free internal message of type ELSAVEX_MEMORY_MISER_PINCH, registered with AddFactory
 * when the type is first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

internal class MemoryMiserPinchMessage : WSMessage
{
    static MemoryMiserPinchMessage()
    {
        AddFactory<MemoryMiserPinchMessage>();
    }

    public MemoryMiserPinchMessage() : base(WSMessageType.ELSAVEX_MEMORY_MISER_PINCH)
    {
    }
}
