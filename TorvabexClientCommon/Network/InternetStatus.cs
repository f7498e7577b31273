namespace Torvabex.Client.Common.Network
{
    /// <summary>
    /// Result of a connectivity check: Connected reaches the internet; Private is a network without internet access
    /// (or one on the do-not-switch list); Disconnected has no network at all.
    /// </summary>
    public enum InternetStatus
    {
        Disconnected,
        Connected,
        Private
    }
}
