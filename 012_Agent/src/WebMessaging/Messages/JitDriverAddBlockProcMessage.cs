using Agent.WebMessaging.Messages.MessagePayloads;
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

/// <summary>
/// All three messages share one payload type and differ only in the message type they carry.
/// </summary>
public class JitDriverAddBlockedProcMessage : WSPayloadMessage<JitDriverBlockProcPayload>
{
	/// <summary>
	/// The lambda wraps FromJSON so the factory gets a delegate taking the raw JSON.
	/// </summary>
	static JitDriverAddBlockedProcMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JitDriverAddBlockedProc,
			json => FromJSON<JitDriverAddBlockedProcMessage>(json));

	public JitDriverAddBlockedProcMessage() : base(WSMessageType.JitDriverAddBlockedProc)
	{
	}

	public JitDriverAddBlockedProcMessage(JitDriverBlockProcPayload payload) : base(
		WSMessageType.JitDriverAddBlockedProc, payload)
	{
	}
}

/// <summary>
/// Uses JitDriverBlockProcPayload, though it adds to the allowed list rather than the blocked one.
/// </summary>
public class JitDriverAddAllowedProcMessage : WSPayloadMessage<JitDriverBlockProcPayload>
{
	static JitDriverAddAllowedProcMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JitDriverAddAllowedProc,
			json => FromJSON<JitDriverAddAllowedProcMessage>(json));

	public JitDriverAddAllowedProcMessage() : base(WSMessageType.JitDriverAddAllowedProc)
	{
	}

	public JitDriverAddAllowedProcMessage(JitDriverBlockProcPayload payload) : base(
		WSMessageType.JitDriverAddAllowedProc, payload)
	{
	}
}

/// <summary>
/// Class name says BlockedProcCert; the message type is JitDriverBlockProcCert.
/// </summary>
public class JitDriverBlockedProcCertMessage : WSPayloadMessage<JitDriverBlockProcPayload>
{
	static JitDriverBlockedProcCertMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JitDriverBlockProcCert,
			json => FromJSON<JitDriverBlockedProcCertMessage>(json));

	public JitDriverBlockedProcCertMessage() : base(WSMessageType.JitDriverBlockProcCert)
	{
	}

	public JitDriverBlockedProcCertMessage(JitDriverBlockProcPayload payload) : base(
		WSMessageType.JitDriverBlockProcCert, payload)
	{
	}
}
