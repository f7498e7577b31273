/*
 * Snapshot that combines the current DnsSettings, the block list state, and the listener, switch
 * and blocking flags.
 */
namespace Torvabex.DNS.Service.SDK.Model
{
    public class DnsServiceState
    {
        public DnsSettings CurrentSettings { get; set; }

        public BlockListState BlockListInfo { get; set; }

        public bool IsListenerRunning { get; set; }

        public bool IsSwitched { get; set; }

        public bool BlocksEnabled { get; set; }
    }
}
