namespace Torvabex.Client.Common.DHQ
{
    /// <summary>Outcome of a browser launch.</summary>
    public enum OpenBrowserResultCode
    {
        Success,
        Failed,
        Exception
    }

    /// <summary>Outcome of a browser launch, with the browser tried last and the error if one was thrown.</summary>
    public class OpenBrowserResult
    {
        public OpenBrowserResult(OpenBrowserResultCode code, Browsers browser, Exception exception = null)
        {
            Code = code;
            Browser = browser;
            Exception = exception;
        }

        public OpenBrowserResultCode Code { get; }
        public Browsers Browser { get; }
        public Exception Exception { get; }
    }
}
