/*
 * Defines three blocked-process history messages, each registered through the JSON factory on
 * first use. Get and clear carry no payload and are internal to the assembly. The record request
 * is public and carries a plain string payload.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages
{
	internal class GetBlockedProcHistoryMessage : WSMessage
	{
		static GetBlockedProcHistoryMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_BLOCKED_PROC_HISTORY_GET, FromJSON<GetBlockedProcHistoryMessage>);
		}

		public GetBlockedProcHistoryMessage() : base(WSMessageType.ELSAVEX_BLOCKED_PROC_HISTORY_GET) { }
	}

	internal class ClearBlockedProcHistoryMessage : WSMessage
	{
		static ClearBlockedProcHistoryMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_BLOCKED_PROC_HISTORY_CLEAR, FromJSON<ClearBlockedProcHistoryMessage>);
		}

		public ClearBlockedProcHistoryMessage() : base(WSMessageType.ELSAVEX_BLOCKED_PROC_HISTORY_CLEAR) { }
	}

	public class GetBlockedProcRecordMessage : WSPayloadMessage<string>
	{
		static GetBlockedProcRecordMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_BLOCKED_PROC_RECORD_GET, FromJSON<GetBlockedProcRecordMessage>);
		}

		/// <summary>
		/// Leaves the string payload at its default; the other constructor takes the string to
		/// send.
		/// </summary>
		public GetBlockedProcRecordMessage() : base(WSMessageType.ELSAVEX_BLOCKED_PROC_RECORD_GET) { }
		public GetBlockedProcRecordMessage(string payload) : base(WSMessageType.ELSAVEX_BLOCKED_PROC_RECORD_GET, payload) { }
	}
}
