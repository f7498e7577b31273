using Torvabex.Client.Scans.FileCleanUp;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages
{
	/// <summary>
	/// Each static constructor here ties one message type to this class in the JSON factory;
	/// registration runs only once the class is first used.
	/// </summary>
	public class GetFileCleanUpResultsMessage : WSMessage
	{
		static GetFileCleanUpResultsMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetFileCleanUpResults, FromJSON<GetFileCleanUpResultsMessage>);
		}
	}

	public class StartFileCleanUpScanMessage : WSPayloadMessage<FileCleanUpScanMessagePayload>
	{
		static StartFileCleanUpScanMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.StartFileCleanUpScan, FromJSON<StartFileCleanUpScanMessage>);
		}

		public StartFileCleanUpScanMessage() : base(WSMessageType.StartFileCleanUpScan)
		{
		}

		public StartFileCleanUpScanMessage(FileCleanUpScanMessagePayload payload) : base(WSMessageType.StartFileCleanUpScan)
		{
			// A null payload is replaced by an empty one, so ScanReason may be null but Payload
			// never is.
			Payload = payload ?? new FileCleanUpScanMessagePayload();
		}

		public StartFileCleanUpScanMessage(string reason) : base(WSMessageType.StartFileCleanUpScan)
		{
			Payload = new FileCleanUpScanMessagePayload() { ScanReason = reason };
		}
	}

	public class GetFileCleanUpDetails : WSMessage
	{
		static GetFileCleanUpDetails()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetFileCleanUpDetails, FromJSON<GetFileCleanUpDetails>);
		}

		public GetFileCleanUpDetails() : base(WSMessageType.GetFileCleanUpDetails)
		{
		}
	}

	public class GetFileCleanUpOpenApps : WSMessage
	{
		static GetFileCleanUpOpenApps()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetFileCleanUpOpenApps, FromJSON<GetFileCleanUpOpenApps>);
		}

		public GetFileCleanUpOpenApps() : base(WSMessageType.GetFileCleanUpOpenApps)
		{
		}
	}

	public class GetFileCleanUpScan : WSMessage
	{
		static GetFileCleanUpScan()
		{
			// Registered under GetFileCleanUpScanResults, not a type named after the class.
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetFileCleanUpScanResults, FromJSON<GetFileCleanUpScan>);
		}

		public GetFileCleanUpScan() : base(WSMessageType.GetFileCleanUpScanResults)
		{
		}
	}

	/// <summary>
	/// Despite the name, this class is bound to DeleteCleanUpFiles, both in the factory and when
	/// sent.
	/// </summary>
	public class StartFileScanCleanUp : WSPayloadMessage<FileScanCleanUpParams>
	{
		static StartFileScanCleanUp()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.DeleteCleanUpFiles, FromJSON<StartFileScanCleanUp>);
		}

		public StartFileScanCleanUp() : base(WSMessageType.DeleteCleanUpFiles)
		{
		}

		public StartFileScanCleanUp(FileScanCleanUpParams payload) : base(WSMessageType.DeleteCleanUpFiles, payload)
		{
		}
	}

	/// <summary>
	/// Carries the same parameters as StartFileScanCleanUp, echoed back when deletion begins.
	/// </summary>
	public class DeleteCleanUpFilesStarted : WSPayloadMessage<FileScanCleanUpParams>
	{
		static DeleteCleanUpFilesStarted()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.DeleteCleanUpFilesStarted, FromJSON<DeleteCleanUpFilesStarted>);
		}

		public DeleteCleanUpFilesStarted() : base(WSMessageType.DeleteCleanUpFilesStarted)
		{
		}

		public DeleteCleanUpFilesStarted(FileScanCleanUpParams payload) : base(WSMessageType.DeleteCleanUpFilesStarted, payload)
		{
		}
	}

	public class DeleteCleanUpFileCompleted : WSPayloadMessage<FileCleanUpRemovalResults>
	{
		static DeleteCleanUpFileCompleted()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.DeleteCleanUpFilesComplete, FromJSON<DeleteCleanUpFileCompleted>);
		}

		public DeleteCleanUpFileCompleted() : base(WSMessageType.DeleteCleanUpFilesComplete)
		{
		}

		public DeleteCleanUpFileCompleted(FileCleanUpRemovalResults payload) : base(WSMessageType.DeleteCleanUpFilesComplete, payload)
		{
		}
	}

	public class FileCleanUpScanMessagePayload
	{
		public string ScanReason { get; set; }
	}
}
