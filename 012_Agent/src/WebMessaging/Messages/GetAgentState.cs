/*
 * Internal request for the agent state with no payload, registered with the message factory when
 * the class is first used.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

// INTERNAL
internal class GetAgentState : WSMessage
{
	static GetAgentState() => AddFactory<GetAgentState>();

	public GetAgentState() : base(WSMessageType.ELSAVEX_AGENT_STATE_GET)
	{
	}
}
