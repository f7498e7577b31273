using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Torvabex.Client.Common.Helpers
{
    /// <summary>Trims the working sets of the product's own processes (psapi EmptyWorkingSet), now or a little later.</summary>
    public static class MemoryMiser
    {
        private const int DeferMs = 30000;
        private static int _deferred;

        [DllImport("psapi.dll", EntryPoint = "EmptyWorkingSet", SetLastError = true)]
        private static extern bool NativeEmptyWorkingSet(IntPtr hProcess);

        /// <summary>Trims this process (when asked) and every process with one of the names; false when any trim failed.</summary>
        public static bool Pinch(bool includeSelf, List<string> processNames)
        {
            bool all = true;
            if (includeSelf)
            {
                all = EmptyWorkingSet(null);
            }

            foreach (string name in processNames ?? new List<string>())
            {
                all &= EmptyWorkingSet(name);
            }

            return all;
        }

        /// <summary>Runs <see cref="Pinch"/> once, a little later; requests made meanwhile share that run.</summary>
        public static void DeferPinch(List<string> processNames)
        {
            if (Interlocked.Exchange(ref _deferred, 1) == 1)
            {
                return;
            }

            Task.Delay(DeferMs).ContinueWith(_ =>
            {
                Interlocked.Exchange(ref _deferred, 0);
                Pinch(true, processNames);
            });
        }

        /// <summary>Trims every process named <paramref name="processName"/> (this process when empty); false when none is running or a trim failed.</summary>
        public static bool EmptyWorkingSet(string processName)
        {
            Process[] processes = string.IsNullOrEmpty(processName)
                ? new[] { Process.GetCurrentProcess() }
                : Process.GetProcessesByName(processName);
            bool all = processes.Length > 0;
            foreach (Process process in processes)
            {
                try
                {
                    all &= NativeEmptyWorkingSet(process.Handle);
                }
                catch (Exception)
                {
                    all = false;
                }
                finally
                {
                    process.Dispose();
                }
            }

            return all;
        }
    }
}
