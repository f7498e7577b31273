/*
 * Payload-free message of type USER_AGENT_EXITING, registered with AddFactory when the type is
 * first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class UserAgentExitingMessage : WSMessage
{
    static UserAgentExitingMessage()
    {
        AddFactory<UserAgentExitingMessage>();
    }

    public UserAgentExitingMessage() : base(WSMessageType.USER_AGENT_EXITING)
    {
    }

}
