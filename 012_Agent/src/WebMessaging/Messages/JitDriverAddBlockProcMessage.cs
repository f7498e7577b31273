/*
 * Defines three messages that share JitDriverBlockProcPayload and differ only in their
 * WSMessageType: adding a blocked process, adding an allowed process, and the block-certificate
 * message. Each static constructor registers a lambda with WSJSONMessageFactory that rebuilds JSON
 * of its type through FromJSON of its own class, so the type value is what selects the class. A
 * new message of this kind needs its own class, its own type value and its own registration.
 */
using Agent.WebMessaging.Messages.MessagePayloads;
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class JitDriverAddBlockedProcMessage : WSPayloadMessage<JitDriverBlockProcPayload>
{
	static JitDriverAddBlockedProcMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_ADD_BLOCKED_PROC,
			json => FromJSON<JitDriverAddBlockedProcMessage>(json));

	public JitDriverAddBlockedProcMessage() : base(WSMessageType.JIT_DRIVER_ADD_BLOCKED_PROC)
	{
	}

	public JitDriverAddBlockedProcMessage(JitDriverBlockProcPayload payload) : base(
		WSMessageType.JIT_DRIVER_ADD_BLOCKED_PROC, payload)
	{
	}
}

/// <summary>
/// Has the same payload as the blocked message; only the ALLOWED type value tells the two apart.
/// </summary>
public class JitDriverAddAllowedProcMessage : WSPayloadMessage<JitDriverBlockProcPayload>
{
	static JitDriverAddAllowedProcMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_ADD_ALLOWED_PROC,
			json => FromJSON<JitDriverAddAllowedProcMessage>(json));

	public JitDriverAddAllowedProcMessage() : base(WSMessageType.JIT_DRIVER_ADD_ALLOWED_PROC)
	{
	}

	public JitDriverAddAllowedProcMessage(JitDriverBlockProcPayload payload) : base(
		WSMessageType.JIT_DRIVER_ADD_ALLOWED_PROC, payload)
	{
	}
}

/// <summary>
/// Reuses the process payload under the JIT_DRIVER_BLOCK_PROC_CERT type rather than using a payload
/// of its own.
/// </summary>
public class JitDriverBlockedProcCertMessage : WSPayloadMessage<JitDriverBlockProcPayload>
{
	static JitDriverBlockedProcCertMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_BLOCK_PROC_CERT,
			json => FromJSON<JitDriverBlockedProcCertMessage>(json));

	public JitDriverBlockedProcCertMessage() : base(WSMessageType.JIT_DRIVER_BLOCK_PROC_CERT)
	{
	}

	public JitDriverBlockedProcCertMessage(JitDriverBlockProcPayload payload) : base(
		WSMessageType.JIT_DRIVER_BLOCK_PROC_CERT, payload)
	{
	}
}
