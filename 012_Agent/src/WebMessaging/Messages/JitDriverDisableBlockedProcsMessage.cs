using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class JitDriverDisableBlockedProcsMessage : WSMessage
{
	/// <summary>
	/// No payload; registered under JitDriverDisable.
	/// </summary>
	static JitDriverDisableBlockedProcsMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JitDriverDisable,
			json => FromJSON<JitDriverDisableBlockedProcsMessage>(json));

	public JitDriverDisableBlockedProcsMessage() : base(WSMessageType.JitDriverDisable)
	{
	}
}
