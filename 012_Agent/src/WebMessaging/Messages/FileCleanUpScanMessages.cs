/*
 * Declares the requests and notifications of the file clean-up flow: fetching results, details,
 * open apps and scan state, starting a scan, asking for deletion, and reporting that deletion
 * started and completed. Each class maps its own WSMessageType to FromJSON of itself through
 * WSJSONMessageFactory, so JSON of that type can be rebuilt as that class. That mapping is made in
 * a static constructor, which runs only when the class is first touched.
 */
using Torvabex.Client.Scans.FileCleanUp;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages
{
	public class GetFileCleanUpResultsMessage : WSMessage
	{
		static GetFileCleanUpResultsMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_FILE_CLEANUP_RESULTS_GET, FromJSON<GetFileCleanUpResultsMessage>);
		}
	}

	public class StartFileCleanUpScanMessage : WSPayloadMessage<FileCleanUpScanMessagePayload>
	{
		static StartFileCleanUpScanMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN_START, FromJSON<StartFileCleanUpScanMessage>);
		}

		public StartFileCleanUpScanMessage() : base(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN_START)
		{
		}

		public StartFileCleanUpScanMessage(FileCleanUpScanMessagePayload payload) : base(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN_START)
		{
			// A null payload is replaced by an empty one, so Payload is not null after this
			// constructor, though ScanReason is then null.
			Payload = payload ?? new FileCleanUpScanMessagePayload();
		}

		public StartFileCleanUpScanMessage(string reason) : base(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN_START)
		{
			// Builds the payload from a reason alone; for example, new
			// StartFileCleanUpScanMessage("manual") gives a payload whose ScanReason is "manual".
			Payload = new FileCleanUpScanMessagePayload() { ScanReason = reason };
		}
	}

	public class GetFileCleanUpDetails : WSMessage
	{
		static GetFileCleanUpDetails()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_FILE_CLEANUP_DETAILS_GET, FromJSON<GetFileCleanUpDetails>);
		}

		public GetFileCleanUpDetails() : base(WSMessageType.ELSAVEX_FILE_CLEANUP_DETAILS_GET)
		{
		}
	}

	public class GetFileCleanUpOpenApps : WSMessage
	{
		static GetFileCleanUpOpenApps()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_FILE_CLEANUP_OPEN_APPS_GET, FromJSON<GetFileCleanUpOpenApps>);
		}

		public GetFileCleanUpOpenApps() : base(WSMessageType.ELSAVEX_FILE_CLEANUP_OPEN_APPS_GET)
		{
		}
	}

	public class GetFileCleanUpScan : WSMessage
	{
		static GetFileCleanUpScan()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN_GET, FromJSON<GetFileCleanUpScan>);
		}

		public GetFileCleanUpScan() : base(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN_GET)
		{
		}
	}

	public class StartFileScanCleanUp : WSPayloadMessage<FileScanCleanUpParams>
	{
		static StartFileScanCleanUp()
		{
			// Its type is ELSAVEX_FILE_CLEANUP_DELETE, not a scan start: this class carries
			// FileScanCleanUpParams for the removal step.
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE, FromJSON<StartFileScanCleanUp>);
		}

		public StartFileScanCleanUp() : base(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE)
		{
		}

		public StartFileScanCleanUp(FileScanCleanUpParams payload) : base(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE, payload)
		{
		}
	}

	public class DeleteCleanUpFilesStarted : WSPayloadMessage<FileScanCleanUpParams>
	{
		static DeleteCleanUpFilesStarted()
		{
			// Uses the same FileScanCleanUpParams payload type as StartFileScanCleanUp, so one
			// parameters object can be passed to both.
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE_STARTED, FromJSON<DeleteCleanUpFilesStarted>);
		}

		public DeleteCleanUpFilesStarted() : base(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE_STARTED)
		{
		}

		public DeleteCleanUpFilesStarted(FileScanCleanUpParams payload) : base(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE_STARTED, payload)
		{
		}
	}

	public class DeleteCleanUpFileCompleted : WSPayloadMessage<FileCleanUpRemovalResults>
	{
		static DeleteCleanUpFileCompleted()
		{
			// Carries FileCleanUpRemovalResults rather than the request parameters.
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE_COMPLETED, FromJSON<DeleteCleanUpFileCompleted>);
		}

		public DeleteCleanUpFileCompleted() : base(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE_COMPLETED)
		{
		}

		public DeleteCleanUpFileCompleted(FileCleanUpRemovalResults payload) : base(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE_COMPLETED, payload)
		{
		}
	}

	public class FileCleanUpScanMessagePayload
	{
		/// <summary>
		/// Has no initializer, so it stays null when the payload is built empty, as in the
		/// null-payload constructor above.
		/// </summary>
		public string ScanReason { get; set; }
	}
}
