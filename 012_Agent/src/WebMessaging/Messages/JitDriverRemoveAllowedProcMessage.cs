/*
 * Asks the JIT driver to remove an allowed process. Its payload is a bare string, not a payload
 * object, and the class registers for JSON rebuild under JIT_DRIVER_REMOVE_ALLOWED_PROC.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class JitDriverRemoveAllowedProcMessage : WSPayloadMessage<string>
{
	static JitDriverRemoveAllowedProcMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_REMOVE_ALLOWED_PROC,
			json => FromJSON<JitDriverRemoveAllowedProcMessage>(json));

	public JitDriverRemoveAllowedProcMessage() : base(WSMessageType.JIT_DRIVER_REMOVE_ALLOWED_PROC)
	{
	}

	public JitDriverRemoveAllowedProcMessage(string payload) : base(
		WSMessageType.JIT_DRIVER_REMOVE_ALLOWED_PROC, payload)
	{
	}
}
