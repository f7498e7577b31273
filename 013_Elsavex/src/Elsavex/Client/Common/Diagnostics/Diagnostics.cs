/*
 * Takes a point-in-time snapshot of running Elsavex processes and the Chrome and Edge browsers.
 * ElsavexDiag.Get calls AppDiag.Get for each program. AppDiag.Get finds processes by name, turns
 * each one into a ProcDiag through ProcDiag.FromProcess, and folds its memory figures into totals
 * with AddProcDiag. Failures are stored as text in the Error properties instead of being thrown,
 * so one process that cannot be read does not stop the snapshot. Memory figures are in kilobytes.
 */
using System.Diagnostics;
using System.Management;

// This allows us to use the Diag classes within Diagnostics namespace without prefix.
namespace Elsavex.Client.Common.Diagnostics
{
    public class AppDiag
    {
        public AppDiag()
        {
            ProcessInstances = new List<ProcDiag>();
        }

        public string? ExeName { get; set; }
        public string? FilePathName { get; set; }
        public DateTime SnapshotTime { get; set; }
        public DateTime SnapshotTimeUTC { get; set; }

        public long TotalWorkingSetKB { get; set; }
        public long TotalPagedSystemMemorySizeKB { get; set; }
        public long TotalPagedMemorySizeKB { get; set; }
        public long TotalPeakPagedMemorySizeKB { get; set; }
        public long TotalPeakVirtualMemorySizeKB { get; set; }
        public long TotalPeakWorkingSetKB { get; set; }

        // Files with same name but different paths will occupy separate ProcDiag instances
        public List<ProcDiag> ProcessInstances { get; set; }
        public string? Error { get; set; }

        /// <summary>
        /// Each call adds this process's figures to the totals and keeps it in the list, so passing
        /// the same ProcDiag twice counts it twice. A ProcDiag that failed partway adds whatever
        /// fields were set before the failure and zero for the rest.
        /// </summary>
        public void AddProcDiag(ProcDiag procDiag)
        {
            TotalWorkingSetKB += procDiag.WorkingSetKB;
            TotalPagedSystemMemorySizeKB += procDiag.PagedSystemMemorySizeKB;
            TotalPagedMemorySizeKB += procDiag.PagedMemorySizeKB;
            TotalPeakPagedMemorySizeKB += procDiag.PeakPagedMemorySizeKB;
            TotalPeakVirtualMemorySizeKB += procDiag.PeakVirtualMemorySizeKB;
            TotalPeakWorkingSetKB += procDiag.PeakWorkingSetKB;
            ProcessInstances.Add(procDiag);
        }

        public static AppDiag Get(string exeName)
        {
            // Note: If there are numerous processes with the same exe name but different paths, - maybe identical instances running, or a new instance is being launched
            // In any case, this class can have multiple ProcDiag instances where each has appropiate FilePathName

            AppDiag appDiag = new AppDiag()
            {
                ExeName = exeName,
                SnapshotTime = DateTime.Now,
                SnapshotTimeUTC = DateTime.UtcNow
            };

            try
            {
                Process[] procs = Process.GetProcessesByName(exeName);
                // No matching process is not an exception: Error becomes "not running", the loop
                // below does nothing and all totals stay zero.
                if (procs.Length < 1)
                {
                    appDiag.Error = "not running";
                }

                foreach (var proc in procs)
                {
                    appDiag.AddProcDiag(ProcDiag.FromProcess(proc));
                }
            }
            catch (Exception x)
            {
                // A failure here keeps the full exception text together with any ProcDiag entries
                // that were added before it.
                appDiag.Error = x.ToString();
            }

            return appDiag;
        }
    }

    class ElsavexCapture
    {
        public ElsavexCapture() 
        { 
        }
    }

    public class ElsavexDiag
    {
        // Diagnostics for filesets from multiple live processes
        public AppDiag? Agent { get; set; }
        public AppDiag? UserAgent { get; set; }
        public AppDiag? Watchdog { get; set; }
        public AppDiag? DNS { get; set; }
        public AppDiag? NativeMessageHost { get; set; }
        public AppDiag? Chrome { get; set; }
        public AppDiag? Edge { get; set; }

        public static ElsavexDiag Get()
        {
            // Name, not ExeName, is passed because GetProcessesByName matches a process name
            // without its .exe extension; the browsers use their plain process names the same way.
            // The seven lookups run one after another.
            return new ElsavexDiag()
            {
                Agent = AppDiag.Get(ElsavexAppNames.Agent.Name!),
                UserAgent = AppDiag.Get(ElsavexAppNames.UserAgent.Name!),
                DNS = AppDiag.Get(ElsavexAppNames.DNS.Name!),
                NativeMessageHost = AppDiag.Get(ElsavexAppNames.NativeMessageHost.Name!),
                Watchdog = AppDiag.Get(ElsavexAppNames.Watchdog.Name!),
                Chrome = AppDiag.Get("chrome"),
                Edge = AppDiag.Get("msedge")
            };
        }
    }

    /// <summary>
    /// Process Diagnostic
    /// </summary>
    public class ProcDiag
    {
        public string? ProcName { get; set; }
        public string? FilePathName { get; set; }
        public int ProcID { get; set; }
        public bool IsRunning { get; set; }
        public bool Responding { get; set; }
        public string? Commandline { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public double MinutesRunning { get; set; } // can use unary -minutes
        public int BasePriority { get; set; }
        public long WorkingSetKB { get; set; }
        public long PagedSystemMemorySizeKB { get; set; }
        public long PagedMemorySizeKB { get; set; }
        public long PeakPagedMemorySizeKB { get; set; }
        public long PeakVirtualMemorySizeKB { get; set; }
        public long PeakWorkingSetKB { get; set; }
        public string? Error { get; set; }

        internal static ProcDiag FromProcess(Process proc)
        {
            ProcDiag procDiag = new ProcDiag();

            try
            {
                // Load properties so as we can handle exceptions peacefully
                proc.Refresh();

                // Properties are read one at a time inside the try. MainModule and StartTime can
                // throw for a process this account may not inspect, which leaves the later fields
                // at their defaults and puts the message in Error.
                procDiag.ProcName = proc.ProcessName;
                procDiag.FilePathName = proc.MainModule?.FileName;
                procDiag.BasePriority = proc.BasePriority;
                procDiag.ProcID = proc.Id;
                procDiag.Commandline = GetCommandLine(proc.Id);
                procDiag.StartTime = proc.StartTime;
                procDiag.StartTimeUTC = proc.StartTime.ToUniversalTime();
                // Both times are local, so a process started 90 seconds ago gives 1.5.
                procDiag.MinutesRunning = (DateTime.Now - proc.StartTime).TotalMinutes;
                procDiag.IsRunning = !proc.HasExited;
                procDiag.Responding = proc.Responding;
                procDiag.WorkingSetKB = KB(proc.WorkingSet64);
                procDiag.PagedSystemMemorySizeKB = KB(proc.PagedSystemMemorySize64);
                procDiag.PagedMemorySizeKB = KB(proc.PagedMemorySize64);
                procDiag.PeakPagedMemorySizeKB = KB(proc.PeakPagedMemorySize64);
                procDiag.PeakVirtualMemorySizeKB = KB(proc.PeakVirtualMemorySize64);
                procDiag.PeakWorkingSetKB = KB(proc.PeakWorkingSet64);
            }
            catch (Exception x)
            {
                // Only the message is kept here, while AppDiag.Get keeps the full exception text.
                procDiag.Error = x.Message;
            }

            return procDiag;
        }

        private static long KB(Int64 bytes)
        {
            // Integer division truncates: 1536 bytes gives 1 and 1023 gives 0.
            return bytes / 1024;
        }

        public static string? GetCommandLine(int procId)
        {
            try
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {procId}");
                using ManagementObjectCollection objects = searcher.Get();

                // A process id matches at most one process, so the query yields one row, or none
                // if the process has exited, which returns null. A missing CommandLine value also
                // gives null.
                return objects.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString();
            }
            catch (Exception x)
            {
                // Errors are returned as text starting "EXCEPTION: " rather than thrown, so
                // Commandline can hold an error message instead of a command line.
                return "EXCEPTION: " + x.Message;
            }
        }
    }
}
