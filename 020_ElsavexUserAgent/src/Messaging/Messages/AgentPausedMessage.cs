/*
 * Defines the agent-paused message, which has no payload, and registers its type with the
 * WSMessage factory.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Elsavex.UserAgent.Messaging.Messages;

public class AgentPausedMessage : WSMessage
{
    static AgentPausedMessage()
    {
        WSMessage.AddFactory<AgentPausedMessage>();
    }
    public AgentPausedMessage() : base(WSMessageType.ELSAVEX_AGENT_PAUSED)
    {
    }
}
