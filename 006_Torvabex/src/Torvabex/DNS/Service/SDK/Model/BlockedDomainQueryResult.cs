/*
 * Result of one domain query: the blocked flag, the state of each list or gate that can affect the
 * domain, and the block list name and reason as plain strings.
 */
namespace Torvabex.DNS.Service.SDK.Model
{
    public class BlockedDomainQueryResult
    {
        public string DomainName { get; set; }

        public bool IsBlocked { get; set; }

        public bool BlocksEnabled { get; set; }

        public bool IsWhitelisted { get; set; }

        public bool IsBlacklisted { get; set; }

        public bool IsUrlGateOpen { get; set; }

        public bool IsNeverBlock { get; set; }

        public string BlockListName { get; set; }

        public string BlockReason { get; set; }

        public bool BlockListDisabled { get; set; }
    }
}
