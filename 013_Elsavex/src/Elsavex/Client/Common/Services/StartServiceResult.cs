namespace Elsavex.Client.Common.Services
{
    /// <summary>
    /// Returned from start service to describe what happened if a service is started
    /// </summary>
    public enum StartServiceResult
    {
        /// <summary>
        /// NotSet is the starting value inside the controller. It is never returned from its
        /// branches.
        /// </summary>
        NotSet = -1,
        Unknown = 0,
        Started = 1,
        Failed = 2,
        NotFound = 3,
        AlreadyRunning = 4,
    }
}
