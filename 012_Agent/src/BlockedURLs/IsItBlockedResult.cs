/*
 * Result of BlockedUrlManager.IsItBlocked: the verdict, its reason and matching list, the redirect
 * target, and the pause, license and never-block flags reported beside the verdict.
 */
namespace Agent.BlockedURLs
{
    public class IsItBlockedResult
    {
        public string Url { get; set; }
        public string BlockListName { get; set; }
        public bool IsItBlocked { get; set; }
        public bool IsDomainBlocked { get; set; }
        public string Reason { get; set; }
        public string Redirect { get; set; }
        public bool BlocksArePaused { get; set; }
        public bool IsLicensed { get; set; }
        public bool IsNeverBlock { get; set; }
    }
}
