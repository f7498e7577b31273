/*
 * Holds one file's entry in a file status reply: its path, whether it was found on disc, three
 * classification flags and an error text.
 */
namespace Agent.WebMessaging.Messages;

public class FileStatus
{
	public string? FilePathName { get; set; }

	public bool FoundOnDisc { get; set; }

	public bool IsDeceptor { get; set; }

	public bool IsDriverWhitelisted { get; set; }

	public bool IsDriverBlacklisted { get; set; }

	public string? Error { get; set; }
}
