using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

/// <summary>
/// The request JitDriverMessageHandler subscribes under JIT_DRIVER_REMOVE_BLOCKED_PROC_CERT; the
/// payload is the process path as a bare string.
/// </summary>
public class JitDriverRemoveBlockedProcCertMessage : WSPayloadMessage<string>
{
	static JitDriverRemoveBlockedProcCertMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_REMOVE_BLOCKED_PROC_CERT,
			json => FromJSON<JitDriverRemoveBlockedProcCertMessage>(json));

	public JitDriverRemoveBlockedProcCertMessage() : base(WSMessageType.JIT_DRIVER_REMOVE_BLOCKED_PROC_CERT)
	{
	}
}
