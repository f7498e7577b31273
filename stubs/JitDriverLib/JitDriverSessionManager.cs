// Stands in for the process-event session of the client of the kernel process-monitoring driver (mJitDriver).
// With no driver there is no device to open: monitoring never starts and no event is raised.
namespace JitDriverLib
{
    public enum JitEventType
    {
        PROC_CREATE,
        ProcessCreation,
        ProcessEnd,
        ProcessIllegal_Access,
        ProcessStart,
        ProcessStart_Blocked,
        ProcessStart_BlockedCert,
        ProcessStart_BlockedHash
    }

    public class JitProcessEvent
    {
        public IntPtr hProcess;
        public string imageFilePathName;
        public string procName;
        public string commandLine;
        public JitEventType eventType;
    }

    public class JitProcessEventEventArgs : EventArgs
    {
        public List<JitProcessEvent> JitProcessEvents { get; } = new List<JitProcessEvent>();
    }

    public class JitDriverSessionManager
    {
        private readonly string _sessionName;

        public JitDriverSessionManager(string sessionName)
        {
            _sessionName = sessionName;
        }

        public event EventHandler<JitProcessEventEventArgs> OnProcessEvents;
        public event EventHandler OnProcessMonitoringStart;
        public event EventHandler OnProcessMonitoringEnd;

        public bool IsRunning => false;

        /// <summary>The driver's device is absent, so the session stays not running.</summary>
        public void StartMonitoringAllProcs(bool flag = false)
        {
        }

        /// <summary>No session is open, so stopping succeeds at once.</summary>
        public bool Stop(out Exception ex)
        {
            ex = null;
            return true;
        }
    }
}
