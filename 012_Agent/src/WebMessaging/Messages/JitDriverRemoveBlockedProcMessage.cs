/*
 * Asks the JIT driver to remove a blocked process. Its payload is a bare string, not a payload
 * object, and the class registers for JSON rebuild under JIT_DRIVER_REMOVE_BLOCKED_PROC.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class JitDriverRemoveBlockedProcMessage : WSPayloadMessage<string>
{
	static JitDriverRemoveBlockedProcMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_REMOVE_BLOCKED_PROC,
			json => FromJSON<JitDriverRemoveBlockedProcMessage>(json));

	public JitDriverRemoveBlockedProcMessage() : base(WSMessageType.JIT_DRIVER_REMOVE_BLOCKED_PROC)
	{
	}

	public JitDriverRemoveBlockedProcMessage(string payload) : base(
		WSMessageType.JIT_DRIVER_REMOVE_BLOCKED_PROC, payload)
	{
	}
}
