/*
 * An immutable positional record of one blocked domain's timestamps, block counts and last block
 * reason.
 */
namespace Torvabex.DNS.Service.SDK.Model
{
    public record LiveBlockRecord(string DomainName, DateTime FirstSeen, DateTime LastSeen, DateTime BlocksSince, int TotalBlockCount, int CurrentBlockCount, string LastBlockReason)
    { }
}
