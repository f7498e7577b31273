/*
 * Payload-free message of type ELSAVEX_AGENT_SHUTDOWN, registered with AddFactory when the type is
 * first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class ShutdownAgentMessage : WSMessage
{
    static ShutdownAgentMessage()
    {
        AddFactory<ShutdownAgentMessage>();
    }

    public ShutdownAgentMessage() : base(WSMessageType.ELSAVEX_AGENT_SHUTDOWN)
    {
    }
}
