using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

/// <summary>
/// The payload is a bare string rather than an object, so the JSON payload is a single value.
/// </summary>
public class JitDriverRemoveBlockedProcMessage : WSPayloadMessage<string>
{
	static JitDriverRemoveBlockedProcMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JitDriverRemoveBlockedProc,
			json => FromJSON<JitDriverRemoveBlockedProcMessage>(json));

	public JitDriverRemoveBlockedProcMessage() : base(WSMessageType.JitDriverRemoveBlockedProc)
	{
	}

	public JitDriverRemoveBlockedProcMessage(string payload) : base(
		WSMessageType.JitDriverRemoveBlockedProc, payload)
	{
	}
}
