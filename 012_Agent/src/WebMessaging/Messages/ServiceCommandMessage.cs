/*
 * Messages for scheduled service commands: adding one carries an
 * AddScheduledCommandMessagePayload, while clearing, listing the scheduled commands and getting
 * the service command enum are payload-free requests. Every class here registers itself with
 * AddFactory in its static constructor.
 */
using System;
using Agent.ServiceCommands;
using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Agent.WebMessaging.Messages;

public class AddScheduledCommandsMessage : WSPayloadMessage<AddScheduledCommandMessagePayload>
{
    static AddScheduledCommandsMessage()
    {
        AddFactory<AddScheduledCommandsMessage>();
    }

    public AddScheduledCommandsMessage() : base(WSMessageType.ELSAVEX_SCHEDULED_COMMANDS_ADD)
    {
    }

    public AddScheduledCommandsMessage(AddScheduledCommandMessagePayload payload) : base(WSMessageType.ELSAVEX_SCHEDULED_COMMANDS_ADD, payload)
    {
    }
}

public class ClearScheduledCommandsMessage : WSMessage
{
    static ClearScheduledCommandsMessage()
    {
        AddFactory<ClearScheduledCommandsMessage>();
    }

    public ClearScheduledCommandsMessage() : base(WSMessageType.ELSAVEX_SCHEDULED_COMMANDS_CLEAR)
    {
    }
}

public class GetScheduledCommandsMessage : WSMessage
{
    static GetScheduledCommandsMessage()
    {
        AddFactory<GetScheduledCommandsMessage>();
    }

    public GetScheduledCommandsMessage() : base(WSMessageType.ELSAVEX_SCHEDULED_COMMANDS_GET)
    {
    }
}

public class GetServiceCommandsMessage : WSMessage
{
    static GetServiceCommandsMessage()
    {
        AddFactory<GetServiceCommandsMessage>();
    }

    public GetServiceCommandsMessage() : base(WSMessageType.ELSAVEX_SERVICE_COMMANDS_ENUM_GET)
    {
    }
}

public class AddScheduledCommandMessagePayload
{
    public AddScheduledCommandMessagePayload()
    {
        // Cadence starts at TimeSpan.Zero, so a payload deserialized without a Cadence value keeps
        // zero.
        Cadence = TimeSpan.Zero;
    }

    /// <summary>
    /// StringEnumConverter makes Newtonsoft.Json write and read CommandId as the enum member name
    /// instead of its number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public ServiceCommandId CommandId { get; set; }
    public TimeSpan Cadence { get; set; }
}
