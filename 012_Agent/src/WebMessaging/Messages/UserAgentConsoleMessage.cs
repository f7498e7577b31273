/*
 * Message of type USER_AGENT_CONSOLE_MESSAGE that forwards one log entry; the FileLogMsg
 * constructor copies the entry's fields into a UserAgentConsoleMessagePayload.
 */
using System;
using Torvabex.Client.Common.Logging;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class UserAgentConsoleMessage : WSPayloadMessage<UserAgentConsoleMessagePayload>
{
    static UserAgentConsoleMessage()
    {
        AddFactory<UserAgentConsoleMessage>();
    }

    public UserAgentConsoleMessage() : base(WSMessageType.USER_AGENT_CONSOLE_MESSAGE)
    {
    }
    public UserAgentConsoleMessage(UserAgentConsoleMessagePayload payload) : base(WSMessageType.USER_AGENT_CONSOLE_MESSAGE, payload)
    {
    }
    public UserAgentConsoleMessage(FileLogMsg logMessage) : base(WSMessageType.USER_AGENT_CONSOLE_MESSAGE, new UserAgentConsoleMessagePayload(logMessage))
    {
    }
}

public class UserAgentConsoleMessagePayload
{
    public UserAgentConsoleMessagePayload()
    {
    }

    /// <summary>
    /// Copies time, level, text and verbosity as they stand, so the payload does not keep the
    /// FileLogMsg itself.
    /// </summary>
    public UserAgentConsoleMessagePayload(FileLogMsg log)
    {
        MessageTime = log.MessageTime;
        MessageLevel = log.MessageLevel;
        Message = log.Message;
        // The exception is flattened to its ToString text, which includes its type, message and
        // stack trace, and stays null when the entry has no exception.
        ExceptionString = log.Exception?.ToString();
        IsVerbose = log.IsVerbose;

    }

    public DateTime MessageTime { get; set; }
    public LogMessageType MessageLevel { get; set; }
    public string? Message { get; set; }
    public string? ExceptionString { get; set; }
    public bool IsVerbose { get; set; }
}
