/*
 * Marks a failed user agent start-up, so that Program shows a message box instead of only logging
 * it.
 */
using System;

namespace Elsavex.UserAgent;

internal class UserAgentInitializationFailure : Exception
{
	public UserAgentInitializationFailure()
	{
	}
	public UserAgentInitializationFailure(string? message)
		: base(message)
	{
	}
	public UserAgentInitializationFailure(string? message, Exception? innerException)
		: base(message, innerException)
	{
	}
}
