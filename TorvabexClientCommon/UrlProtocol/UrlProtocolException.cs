namespace Torvabex.Client.Common.UrlProtocol
{
    /// <summary>Raised when a custom URL scheme cannot be registered or unregistered.</summary>
    public class UrlProtocolException : Exception
    {
        public UrlProtocolException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
