using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages
{
	/// <summary>
	/// Internal types; their factories still register when the type is first touched.
	/// </summary>
	internal class GetBlockedProcHistoryMessage : WSMessage
	{
		static GetBlockedProcHistoryMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetBlockedProcHistory, FromJSON<GetBlockedProcHistoryMessage>);
		}

		public GetBlockedProcHistoryMessage() : base(WSMessageType.GetBlockedProcHistory) { }
	}

	internal class ClearBlockedProcHistoryMessage : WSMessage
	{
		static ClearBlockedProcHistoryMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ClearBlockedProcHistory, FromJSON<ClearBlockedProcHistoryMessage>);
		}

		public ClearBlockedProcHistoryMessage() : base(WSMessageType.ClearBlockedProcHistory) { }
	}

	/// <summary>
	/// The payload is a bare string with no wrapper object.
	/// </summary>
	public class GetBlockedProcRecordMessage : WSPayloadMessage<string>
	{
		static GetBlockedProcRecordMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetBlockedProcRecord, FromJSON<GetBlockedProcRecordMessage>);
		}

		public GetBlockedProcRecordMessage() : base(WSMessageType.GetBlockedProcRecord) { }
		public GetBlockedProcRecordMessage(string payload) : base(WSMessageType.GetBlockedProcRecord, payload) { }
	}
}
