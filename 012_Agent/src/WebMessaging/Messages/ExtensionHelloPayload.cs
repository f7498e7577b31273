/*
 * Carries the identifying data an extension instance sends: UUID, machine and extension IDs, a
 * registration key, browser profile path and type, and version.
 */
using System;
namespace Agent.WebMessaging.Messages;

public class ExtensionHelloPayload
{
	public string? UUID { get; set; }

	public string? MachineID { get; set; }

	/// <summary>
	/// Unlike the string members, RegKey is a non-nullable Guid, so it is Guid.Empty when not set.
	/// </summary>
	public Guid RegKey { get; set; }

	public string? ExtensionID { get; set; }

	public string? ExtensionInstanceID { get; set; }

	public string? BrowserProfilePath { get; set; }

	public string? BrowserType { get; set; }

	public string? Version { get; set; }
}
