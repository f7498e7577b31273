/*
 * Message of type ELSAVEX_AGENT_RESUME carrying ResumeAgentCommandArgs, built either empty or
 * around given arguments, and registered through AddFactory.
 */
using Agent.ServiceCommands.Commands;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class ResumeAgentMessage : WSPayloadMessage<ResumeAgentCommandArgs>
{
    static ResumeAgentMessage()
    {
        AddFactory<ResumeAgentMessage>();
    }

    public ResumeAgentMessage() : base(WSMessageType.ELSAVEX_AGENT_RESUME)
    {
    }

    public ResumeAgentMessage(ResumeAgentCommandArgs payload) : base(WSMessageType.ELSAVEX_AGENT_RESUME, payload)
    {
    }
}
