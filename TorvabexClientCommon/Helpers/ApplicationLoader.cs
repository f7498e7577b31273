using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Torvabex.Client.Common.Logging;
using static Torvabex.Client.Common.Helpers.SessionNative;

namespace Torvabex.Client.Common.Helpers
{
    /// <summary>
    /// Starts an application on the interactive desktop from a LocalSystem service, with a primary token duplicated
    /// from the winlogon process of the active console session, so no UAC prompt is shown.
    /// </summary>
    public static class ApplicationLoader
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>Runs the command line <paramref name="applicationName"/> (executable path first) on winsta0\default.</summary>
        public static bool StartProcessAndBypassUAC(string applicationName, ref PROCESS_INFORMATION procInfo, FileLogger log)
        {
            IntPtr process = IntPtr.Zero;
            IntPtr token = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                Process winlogon = Process.GetProcessesByName("winlogon").FirstOrDefault(p => (uint)p.SessionId == sessionId);
                if (winlogon == null)
                {
                    Log(log, $"ApplicationLoader - No winlogon process in session {sessionId}.");
                    return false;
                }

                process = OpenProcess(MAXIMUM_ALLOWED, false, (uint)winlogon.Id);
                if (process == IntPtr.Zero || !OpenProcessToken(process, TOKEN_DUPLICATE, out token)
                    || !DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityIdentification, TokenPrimary, out primaryToken))
                {
                    Log(log, $"ApplicationLoader - Could not take the winlogon token (error {Marshal.GetLastWin32Error()}).");
                    return false;
                }

                STARTUPINFO startupInfo = NewStartupInfo(true);
                if (!CreateProcessAsUser(primaryToken, null, new StringBuilder(applicationName), IntPtr.Zero, IntPtr.Zero, false,
                        NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE, IntPtr.Zero, null, ref startupInfo, out procInfo))
                {
                    Log(log, $"ApplicationLoader - CreateProcessAsUser failed for '{applicationName}' (error {Marshal.GetLastWin32Error()}).");
                    return false;
                }

                CloseHandle(procInfo.hThread);
                CloseHandle(procInfo.hProcess);
                return true;
            }
            finally
            {
                foreach (IntPtr handle in new[] { primaryToken, token, process }.Where(h => h != IntPtr.Zero))
                {
                    CloseHandle(handle);
                }
            }
        }

        private static void Log(FileLogger log, string message)
        {
            log?.LogMessage(new FileLogMsg(LogMessageType.Error, message), true);
        }
    }
}
