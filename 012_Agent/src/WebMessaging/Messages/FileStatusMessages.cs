/*
 * Pairs a file status request, whose payload lists paths, with a reply whose payload is a list of
 * FileStatus entries. Both classes register through WSMessage.AddFactory in their static
 * constructors.
 */
using Torvabex.Client.Scans;
using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json;
using System.Collections.Generic;
namespace Agent.WebMessaging.Messages;

public class GetFileStatusPayload
{
	public GetFileStatusPayload()
	{
		// Starts with an empty list, so callers can add paths without a null check.
		FilePathNames = new List<string>();
	}

	public List<string> FilePathNames { get; set; }
}

public class GetFileStatusMessage : WSPayloadMessage<GetFileStatusPayload>
{
	static GetFileStatusMessage() => WSMessage.AddFactory<GetFileStatusMessage>();

	public GetFileStatusMessage() : base(WSMessageType.ELSAVEX_FILE_STATUS_GET)
	{
	}

	public GetFileStatusMessage(GetFileStatusPayload payload) : base(WSMessageType.ELSAVEX_FILE_STATUS_GET)
	{
		// Stores the given payload as is, so a null argument leaves Payload null.
		Payload = payload;
	}
}

public class FileStatusMessage : WSPayloadMessage<List<FileStatus>>
{
	static FileStatusMessage() => WSMessage.AddFactory<FileStatusMessage>();

	/// <summary>
	/// Starts with an empty list, so a reply with no files holds an empty list rather than null.
	/// </summary>
	public FileStatusMessage() : base(WSMessageType.ELSAVEX_FILE_STATUS) => Payload = new List<FileStatus>();

	public FileStatusMessage(List<FileStatus> payload) : base(WSMessageType.ELSAVEX_FILE_STATUS)
	{
		Payload = payload;
	}
}
