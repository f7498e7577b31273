using System.Runtime.InteropServices;
using System.Text;

namespace Torvabex.Client.Common.Win32
{
    /// <summary>Toolhelp32 process snapshots, parent chains and a forced kill.</summary>
    public static class ProcExplorer
    {
        private const uint TH32CS_SNAPPROCESS = 0x00000002;
        private const uint PROCESS_TERMINATE = 0x0001;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint STILL_ACTIVE = 259;
        private const uint KillExitCode = 999;
        private const int DefaultMaxDepth = 10;
        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32First(IntPtr snapshot, ref PROCESSENTRY32 entry);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32Next(IntPtr snapshot, ref PROCESSENTRY32 entry);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>Every running process; with <paramref name="includeModules"/> each image path is read now.</summary>
        public static List<ProcSnapInfo> GetProcSnapshot(bool includeModules)
        {
            var list = new List<ProcSnapInfo>();
            IntPtr snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            if (snapshot == InvalidHandle)
            {
                return list;
            }

            try
            {
                var entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
                for (bool ok = Process32First(snapshot, ref entry); ok; ok = Process32Next(snapshot, ref entry))
                {
                    var info = new ProcSnapInfo(entry.th32ProcessID, entry.th32ParentProcessID, entry.szExeFile);
                    if (includeModules)
                    {
                        info.GetMainModuleFilePathName();
                    }

                    list.Add(info);
                }
            }
            finally
            {
                CloseHandle(snapshot);
            }

            return list;
        }

        /// <summary>The process and its parents from a fresh snapshot; null when the process is not running.</summary>
        public static ProcessTreeSnapInfo GetProcessTreeSnapInfo(uint processId)
        {
            return GetProcessTreeSnapInfo(processId, GetProcSnapshot(false), DefaultMaxDepth);
        }

        /// <summary>The process and up to <paramref name="maxDepth"/> ancestors found in <paramref name="snapshot"/>; null when absent.</summary>
        public static ProcessTreeSnapInfo GetProcessTreeSnapInfo(uint processId, List<ProcSnapInfo> snapshot, int maxDepth)
        {
            var chain = new List<ProcSnapInfo>();
            var byId = snapshot.GroupBy(p => p.ProcessID).ToDictionary(g => g.Key, g => g.First());
            uint id = processId;
            while (chain.Count <= maxDepth && byId.TryGetValue(id, out ProcSnapInfo info) && !chain.Contains(info))
            {
                chain.Add(info);
                if (info.ParentProcessID == info.ProcessID)
                {
                    break;
                }

                id = info.ParentProcessID;
            }

            ProcessTreeSnapInfo tree = null;
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                tree = new ProcessTreeSnapInfo(chain[i], tree);
            }

            return tree;
        }

        /// <summary>
        /// Terminates the process (exit code 999) and polls its exit code every <paramref name="pollMs"/> up to
        /// <paramref name="waitTimeMs"/>. Returns 999 once it ended, 259 (still active) when the wait ran out,
        /// uint.MaxValue when no such process was running, or the Win32 error when it could not be terminated.
        /// </summary>
        public static uint HardKill(int processId, int waitTimeMs, int pollMs)
        {
            IntPtr process = OpenProcess(PROCESS_TERMINATE | PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)processId);
            if (process == IntPtr.Zero)
            {
                const int ERROR_INVALID_PARAMETER = 87;
                int error = Marshal.GetLastWin32Error();
                return error == ERROR_INVALID_PARAMETER ? uint.MaxValue : (uint)error;
            }

            try
            {
                if (!TerminateProcess(process, KillExitCode))
                {
                    return (uint)Marshal.GetLastWin32Error();
                }

                uint exitCode = STILL_ACTIVE;
                DateTime until = DateTime.UtcNow.AddMilliseconds(waitTimeMs);
                while (GetExitCodeProcess(process, out exitCode) && exitCode == STILL_ACTIVE && DateTime.UtcNow < until)
                {
                    Thread.Sleep(Math.Max(pollMs, 1));
                }

                return exitCode;
            }
            finally
            {
                CloseHandle(process);
            }
        }

        internal static string QueryImagePath(uint processId)
        {
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (process == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var name = new StringBuilder(1024);
                uint size = (uint)name.Capacity;
                return QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString() : null;
            }
            finally
            {
                CloseHandle(process);
            }
        }
    }
}
