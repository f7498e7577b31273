using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

/// <summary>
/// Like the blocked-process removal, the payload is a single string.
/// </summary>
public class JitDriverRemoveAllowedProcMessage : WSPayloadMessage<string>
{
	static JitDriverRemoveAllowedProcMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JitDriverRemoveAllowedProc,
			json => FromJSON<JitDriverRemoveAllowedProcMessage>(json));

	public JitDriverRemoveAllowedProcMessage() : base(WSMessageType.JitDriverRemoveAllowedProc)
	{
	}

	public JitDriverRemoveAllowedProcMessage(string payload) : base(
		WSMessageType.JitDriverRemoveAllowedProc, payload)
	{
	}
}
