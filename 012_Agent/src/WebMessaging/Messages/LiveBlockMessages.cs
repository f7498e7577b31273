/*
 * Two requests with no payload, one to update live blocks and one to get them. Each registers with
 * the message factory from its static constructor.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class UpdateLiveBlocksMessage : WSMessage
{
	static UpdateLiveBlocksMessage() => AddFactory<UpdateLiveBlocksMessage>();

	public UpdateLiveBlocksMessage() : base(WSMessageType.ELSAVEX_LIVE_BLOCKS_UPDATE)
	{
	}
}

public class GetLiveBlocksMessage : WSMessage
{
	static GetLiveBlocksMessage() => AddFactory<GetLiveBlocksMessage>();

	public GetLiveBlocksMessage() : base(WSMessageType.ELSAVEX_LIVE_BLOCKS_GET)
	{
	}
}
