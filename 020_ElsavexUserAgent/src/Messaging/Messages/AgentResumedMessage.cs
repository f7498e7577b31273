/*
 * Defines the agent-resumed message, which has no payload, and registers its type with the
 * WSMessage factory.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Elsavex.UserAgent.Messaging.Messages;
public class AgentResumedMessage : WSMessage
{
    static AgentResumedMessage()
    {
        WSMessage.AddFactory<AgentResumedMessage>();
    }
    public AgentResumedMessage() : base(WSMessageType.ELSAVEX_AGENT_RESUMED)
    {
    }
}
