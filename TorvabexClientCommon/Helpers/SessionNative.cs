using System.Runtime.InteropServices;
using System.Text;

namespace Torvabex.Client.Common.Helpers
{
    /// <summary>Win32 calls for starting processes in a user's session from a service (wtsapi32, advapi32, userenv).</summary>
    internal static class SessionNative
    {
        internal const uint MAXIMUM_ALLOWED = 0x02000000;
        internal const uint TOKEN_DUPLICATE = 0x0002;
        internal const int SecurityIdentification = 1;
        internal const int SecurityImpersonation = 2;
        internal const int TokenPrimary = 1;
        internal const uint NORMAL_PRIORITY_CLASS = 0x00000020;
        internal const uint CREATE_NEW_CONSOLE = 0x00000010;
        internal const uint CREATE_NO_WINDOW = 0x08000000;
        internal const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        internal const int STARTF_USESHOWWINDOW = 0x00000001;
        internal const short SW_HIDE = 0;
        internal const short SW_SHOW = 5;
        internal const int WTSActive = 0;
        internal const int WTSUserName = 5;
        internal const int WTSDomainName = 7;
        internal const uint NoSession = 0xFFFFFFFF;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WTS_SESSION_INFO
        {
            public uint SessionID;
            public IntPtr pWinStationName;
            public int State;
        }

        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytes);

        [DllImport("wtsapi32.dll")]
        internal static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
            ref STARTUPINFO startupInfo, out ApplicationLoader.PROCESS_INFORMATION processInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool DestroyEnvironmentBlock(IntPtr environment);

        /// <summary>The first active (logged-on, connected) session, else the console session.</summary>
        internal static uint GetActiveSessionId()
        {
            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr info, out int count))
            {
                try
                {
                    int size = Marshal.SizeOf<WTS_SESSION_INFO>();
                    for (int i = 0; i < count; i++)
                    {
                        var session = Marshal.PtrToStructure<WTS_SESSION_INFO>(info + i * size);
                        if (session.State == WTSActive)
                        {
                            return session.SessionID;
                        }
                    }
                }
                finally
                {
                    WTSFreeMemory(info);
                }
            }

            return WTSGetActiveConsoleSessionId();
        }

        internal static string QuerySessionString(uint sessionId, int infoClass)
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out IntPtr buffer, out _))
            {
                return string.Empty;
            }

            try
            {
                return Marshal.PtrToStringUni(buffer) ?? string.Empty;
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        internal static STARTUPINFO NewStartupInfo(bool visible)
        {
            return new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = @"winsta0\default",
                dwFlags = STARTF_USESHOWWINDOW,
                wShowWindow = visible ? SW_SHOW : SW_HIDE
            };
        }
    }
}
