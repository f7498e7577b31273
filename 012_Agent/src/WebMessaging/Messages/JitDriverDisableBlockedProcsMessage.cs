/*
 * Request with no payload, of type JIT_DRIVER_DISABLE_BLOCKED_PROCS. It registers with
 * WSJSONMessageFactory so JSON of that type is rebuilt as this class.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class JitDriverDisableBlockedProcsMessage : WSMessage
{
	static JitDriverDisableBlockedProcsMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_DISABLE_BLOCKED_PROCS,
			json => FromJSON<JitDriverDisableBlockedProcsMessage>(json));

	public JitDriverDisableBlockedProcsMessage() : base(WSMessageType.JIT_DRIVER_DISABLE_BLOCKED_PROCS)
	{
	}
}
