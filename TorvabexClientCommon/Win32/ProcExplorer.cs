using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Torvabex.Client.Common.Win32
{
    /// <summary>One process of a Toolhelp32 snapshot.</summary>
    public class ProcSnapInfo
    {
        internal ProcSnapInfo(uint processId, uint parentProcessId, string exeFile)
        {
            ProcessID = processId;
            ParentProcessID = parentProcessId;
            ExeFile = exeFile;
        }

        public uint ProcessID { get; }
        public uint ParentProcessID { get; }
        public string ExeFile { get; }

        /// <summary>The full path of the process's main module, or null when the process can't be opened.</summary>
        public string GetMainModuleFilePathName()
        {
            return ProcExplorer.GetProcessImagePath(ProcessID);
        }
    }

    /// <summary>A process and its parent chain.</summary>
    public class ProcessTreeSnapInfo
    {
        public ProcSnapInfo ProcessSnapshot { get; internal set; }
        public ProcessTreeSnapInfo ParentProcessInfo { get; internal set; }
    }

    /// <summary>Toolhelp32 snapshots, process-tree lookups and a forced kill (Win32).</summary>
    public static class ProcExplorer
    {
        private const uint TH32CS_SNAPPROCESS = 0x00000002;
        private const uint TH32CS_SNAPMODULE = 0x00000008;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint PROCESS_TERMINATE = 0x0001;
        private const uint SYNCHRONIZE = 0x00100000;
        private const uint STILL_ACTIVE = 259;
        private const uint WAIT_OBJECT_0 = 0;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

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
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>Every process running now.</summary>
        public static List<ProcSnapInfo> GetProcSnapshot(bool includeModules)
        {
            var result = new List<ProcSnapInfo>();
            IntPtr snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS | (includeModules ? TH32CS_SNAPMODULE : 0), 0);
            if (snapshot == INVALID_HANDLE_VALUE)
            {
                return result;
            }

            try
            {
                var entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
                for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                {
                    result.Add(new ProcSnapInfo(entry.th32ProcessID, entry.th32ParentProcessID, entry.szExeFile));
                }
            }
            finally
            {
                CloseHandle(snapshot);
            }

            return result;
        }

        public static ProcessTreeSnapInfo GetProcessTreeSnapInfo(uint processId)
        {
            return GetProcessTreeSnapInfo(processId, GetProcSnapshot(false), 10);
        }

        /// <summary>The process and up to <paramref name="maxDepth"/> of its ancestors, from <paramref name="snapshot"/>; null when it isn't there.</summary>
        public static ProcessTreeSnapInfo GetProcessTreeSnapInfo(uint processId, List<ProcSnapInfo> snapshot, int maxDepth)
        {
            ProcSnapInfo proc = snapshot.FirstOrDefault(p => p.ProcessID == processId);
            if (proc == null || maxDepth <= 0)
            {
                return null;
            }

            return new ProcessTreeSnapInfo
            {
                ProcessSnapshot = proc,
                ParentProcessInfo = proc.ParentProcessID == processId ? null : GetProcessTreeSnapInfo(proc.ParentProcessID, snapshot, maxDepth - 1)
            };
        }

        internal static string GetProcessImagePath(uint processId)
        {
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (process == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var buffer = new StringBuilder(1024);
                uint size = (uint)buffer.Capacity;
                return QueryFullProcessImageNameW(process, 0, buffer, ref size) ? buffer.ToString() : null;
            }
            finally
            {
                CloseHandle(process);
            }
        }

        /// <summary>
        /// Terminates the process with exit code <paramref name="waitTimeMs"/> and polls every <paramref name="pollMs"/> until it has
        /// ended or the wait is over. Returns its exit code (<see cref="STILL_ACTIVE"/> when it still runs), or uint.MaxValue when
        /// it can't be opened, since it is then gone already.
        /// </summary>
        public static uint HardKill(int processId, int waitTimeMs, int pollMs)
        {
            IntPtr process = OpenProcess(PROCESS_TERMINATE | PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE, false, (uint)processId);
            if (process == IntPtr.Zero)
            {
                return uint.MaxValue;
            }

            try
            {
                TerminateProcess(process, (uint)waitTimeMs);
                var watch = Stopwatch.StartNew();
                while (WaitForSingleObject(process, (uint)pollMs) != WAIT_OBJECT_0 && watch.ElapsedMilliseconds < waitTimeMs)
                {
                }

                return GetExitCodeProcess(process, out uint exitCode) ? exitCode : uint.MaxValue;
            }
            finally
            {
                CloseHandle(process);
            }
        }
    }
}
