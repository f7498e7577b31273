/*
 * Message of type USER_AGENT_LOGON whose payload gives a process id and a local application path.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class UserAgentLoginMessage : WSPayloadMessage<UserAgentLoginMessagePayload>
{
    static UserAgentLoginMessage()
    {
        AddFactory<UserAgentLoginMessage>();
    }

    public UserAgentLoginMessage() : base(WSMessageType.USER_AGENT_LOGON)
    {
    }
    public UserAgentLoginMessage(UserAgentLoginMessagePayload payload) : base(WSMessageType.USER_AGENT_LOGON, payload)
    {
    }

    /// <summary>
    /// Fills the payload from the arguments, replacing the placeholder path that the payload
    /// constructor sets.
    /// </summary>
    public UserAgentLoginMessage(int processId, string localAppPathName) : base(WSMessageType.USER_AGENT_LOGON)
    {
        Payload = new UserAgentLoginMessagePayload()
        {
            LocalApplicationPathName = localAppPathName,
            ProcessId = processId
        };
    }

}

public class UserAgentLoginMessagePayload
{
    public UserAgentLoginMessagePayload()
    {
        // A payload built without values has this placeholder text as its path and a ProcessId of
        // 0.
        LocalApplicationPathName = "<Local file path name of the connection executable>";
    }

    public int ProcessId { get; set; }
    public string? LocalApplicationPathName { get; set; }

}
