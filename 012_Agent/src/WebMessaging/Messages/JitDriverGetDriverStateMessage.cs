/*
 * Request with no payload, of type JIT_DRIVER_GET_DRIVER_STATE. It registers with
 * WSJSONMessageFactory so JSON of that type is rebuilt as this class.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class JitDriverGetDriverStateMessage : WSMessage
{
	static JitDriverGetDriverStateMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_GET_DRIVER_STATE,
			json => FromJSON<JitDriverGetDriverStateMessage>(json));

	public JitDriverGetDriverStateMessage() : base(WSMessageType.JIT_DRIVER_GET_DRIVER_STATE)
	{
	}
}
