using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class UpdateLiveBlocksMessage : WSMessage
{
	/// <summary>
	/// Neither live-block message carries a payload.
	/// </summary>
	static UpdateLiveBlocksMessage() => AddFactory<UpdateLiveBlocksMessage>();

	public UpdateLiveBlocksMessage() : base(WSMessageType.UpdateLiveBlocks)
	{
	}
}

public class GetLiveBlocksMessage : WSMessage
{
	static GetLiveBlocksMessage() => AddFactory<GetLiveBlocksMessage>();

	public GetLiveBlocksMessage() : base(WSMessageType.GetLiveBlocks)
	{
	}
}
