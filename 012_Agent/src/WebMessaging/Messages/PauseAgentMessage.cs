/*
 * Message of type ELSAVEX_AGENT_PAUSE carrying PauseAgentCommandArgs, built either empty or around
 * given arguments, and registered through AddFactory.
 */
using Agent.ServiceCommands.Commands;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class PauseAgentMessage : WSPayloadMessage<PauseAgentCommandArgs>
{
    static PauseAgentMessage()
    {
        AddFactory<PauseAgentMessage>();
    }

    public PauseAgentMessage() : base(WSMessageType.ELSAVEX_AGENT_PAUSE)
    {
    }
    
    public PauseAgentMessage(PauseAgentCommandArgs payload) : base(WSMessageType.ELSAVEX_AGENT_PAUSE, payload)
    {
    }
}
