/*
 * Payload-free message of type USER_AGENT_LOGOUT, registered with AddFactory when the type is
 * first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class UserAgentLogoutMessage : WSMessage
{
    static UserAgentLogoutMessage()
    {
        AddFactory<UserAgentLogoutMessage>();
    }

    public UserAgentLogoutMessage() : base(WSMessageType.USER_AGENT_LOGOUT)
    {
    }

}
