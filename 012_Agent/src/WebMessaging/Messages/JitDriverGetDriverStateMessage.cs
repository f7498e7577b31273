using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class JitDriverGetDriverStateMessage : WSMessage
{
	/// <summary>
	/// No payload; the message type alone asks for the driver state.
	/// </summary>
	static JitDriverGetDriverStateMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JitDriverGetDriverState,
			json => FromJSON<JitDriverGetDriverStateMessage>(json));

	public JitDriverGetDriverStateMessage() : base(WSMessageType.JitDriverGetDriverState)
	{
	}
}
