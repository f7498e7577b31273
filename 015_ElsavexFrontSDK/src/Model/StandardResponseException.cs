/*
 * Exception type whose three constructors pass their arguments straight to Exception.
 */
namespace Elsavex.Front.SDK.Model;

public class StandardResponseException : Exception
{
	public StandardResponseException() : base(){}
	public StandardResponseException(string message) : base(message) { }
	public StandardResponseException(string message, Exception innerException) : base(message, innerException) { }
}
