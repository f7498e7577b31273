// Stands in for the block and allow lists of the client of the kernel process-monitoring driver (mJitDriver).
// With no driver, blocking is never enabled, the lists go nowhere and no missed events are stored.
namespace JitDriverLib
{
    public static class JitBlockedProcesses
    {
        public static bool GetBlockedProcessState() => false;

        public static void EnableBlockedProcesses()
        {
        }

        public static void DisableBlockedProcesses()
        {
        }

        public static void SetBlockedCerts(List<byte[]> certs)
        {
        }

        public static void ClearBlockedCerts()
        {
        }

        public static void SetBlockedProcessesMD5(List<byte[]> hashes)
        {
        }

        public static void ClearBlockProcessesMD5()
        {
        }

        public static void SetAllowedProcessesMD5(List<byte[]> hashes)
        {
        }

        public static void ClearAllowedProcessesMD5()
        {
        }

        public static List<JitProcessEvent> ReadMissedProcessEvents() => new List<JitProcessEvent>();
    }
}
