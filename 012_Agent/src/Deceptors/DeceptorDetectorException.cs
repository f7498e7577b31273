/*
 * Exception type for deceptor failures. UpdateDeceptorExtensions rethrows it unchanged and wraps
 * any other exception in it.
 */
namespace Agent.Deceptors;

[Serializable]
public class DeceptorDetectorException : Exception
{
    public DeceptorDetectorException() : base() 
    {
    }

    public DeceptorDetectorException(string message) : base(message)
    {
    }

    public DeceptorDetectorException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
