/*
 * Carries one log entry, a level and a text, as an ELSAVEX_LOG_MESSAGE message registered with the
 * factory.
 */
using Torvabex.Client.Common.Logging;
using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
namespace Agent.WebMessaging.Messages;

public class LogMessageMessage : WSPayloadMessage<LogMessagePayload>
{
	static LogMessageMessage() => AddFactory<LogMessageMessage>();

	public LogMessageMessage() : base(WSMessageType.ELSAVEX_LOG_MESSAGE)
	{
	}

	public LogMessageMessage(LogMessagePayload payload) : base(WSMessageType.ELSAVEX_LOG_MESSAGE, payload)
	{
	}
}

public class LogMessagePayload
{
	public LogMessagePayload()
	{
		// Defaults to Warning with placeholder text, so a payload built without values still holds
		// a visible test entry.
		Level = LogMessageType.Warning;
		Message =
			"<This is a test of the broadcasting system. If this was not a test, your log message would go here.>";
	}

	/// <summary>
	/// StringEnumConverter writes the level as its name, such as "Warning", instead of its number,
	/// and reads it back by name.
	/// </summary>
	[JsonConverter(typeof(StringEnumConverter))]
	public LogMessageType Level { get; set; }

	public string? Message { get; set; }
}
