/*
 * Request with no payload, of type JIT_DRIVER_GET_BLOCKED_PROCS. It registers with
 * WSJSONMessageFactory so JSON of that type is rebuilt as this class.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class JitDriverGetBlockedProcsMessage : WSMessage
{
	static JitDriverGetBlockedProcsMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_GET_BLOCKED_PROCS,
			json => FromJSON<JitDriverGetBlockedProcsMessage>(json));

	public JitDriverGetBlockedProcsMessage() : base(WSMessageType.JIT_DRIVER_GET_BLOCKED_PROCS)
	{
	}
}
