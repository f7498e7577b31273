/*
 * Request with no payload, of type JIT_DRIVER_ENABLE_BLOCKED_PROCS. It registers with
 * WSJSONMessageFactory so JSON of that type is rebuilt as this class.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class JitDriverEnableBlockedProcsMessage : WSMessage
{
	static JitDriverEnableBlockedProcsMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_ENABLE_BLOCKED_PROCS,
			json => FromJSON<JitDriverEnableBlockedProcsMessage>(json));

	public JitDriverEnableBlockedProcsMessage() : base(WSMessageType.JIT_DRIVER_ENABLE_BLOCKED_PROCS)
	{
	}
}
