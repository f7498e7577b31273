/*
 * Asks the JIT driver to clear lists. The payload has three independent flags for blocked
 * processes, allowed processes and blocked certificates.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class JitDriverClearBlockedProcsMessage : WSPayloadMessage<JitDriverClearBlockedProcsPayload>
{
	static JitDriverClearBlockedProcsMessage() =>
		WSJSONMessageFactory.AddMessageFactory(WSMessageType.JIT_DRIVER_CLEAR_BLOCKED_PROCS,
			json => FromJSON<JitDriverClearBlockedProcsMessage>(json));

	public JitDriverClearBlockedProcsMessage() : base(WSMessageType.JIT_DRIVER_CLEAR_BLOCKED_PROCS)
	{
	}

	public JitDriverClearBlockedProcsMessage(JitDriverClearBlockedProcsPayload payload) : base(
		WSMessageType.JIT_DRIVER_CLEAR_BLOCKED_PROCS, payload)
	{
	}
}

public class JitDriverClearBlockedProcsPayload
{
	/// <summary>
	/// Each flag is a plain bool, so one missing from the JSON reads as false; setting all three
	/// selects all three lists.
	/// </summary>
	public bool ClearBlockedProcs { get; set; }

	public bool ClearAllowedProcs { get; set; }

	public bool ClearBlockedCerts { get; set; }
}
