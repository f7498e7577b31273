using System.Text;
using static Torvabex.Client.Common.Helpers.SessionNative;

namespace Torvabex.Client.Common.Helpers
{
    /// <summary>The process started by <see cref="ProcessExtension.StartProcessAsCurrentUser"/>.</summary>
    public class ProcessInformation
    {
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// Starts a process in the interactive user's session from a service (CreateProcessAsUser with the session's user
    /// token and environment) and names the users of sessions.
    /// </summary>
    public static class ProcessExtension
    {
        /// <summary>Runs <paramref name="appPath"/> with <paramref name="commandline"/> as the active session's user; null on failure.</summary>
        public static ProcessInformation StartProcessAsCurrentUser(string commandline, string appPath, string workDir = null, bool visible = true)
        {
            IntPtr userToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            try
            {
                uint sessionId = GetActiveSessionId();
                if (sessionId == NoSession || !WTSQueryUserToken(sessionId, out userToken)
                    || !DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken)
                    || !CreateEnvironmentBlock(out environment, primaryToken, false))
                {
                    return null;
                }

                STARTUPINFO startupInfo = NewStartupInfo(visible);
                uint flags = CREATE_UNICODE_ENVIRONMENT | (visible ? CREATE_NEW_CONSOLE : CREATE_NO_WINDOW);
                var commandLine = new StringBuilder($"\"{appPath}\" {commandline}");
                if (!CreateProcessAsUser(primaryToken, appPath, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags, environment,
                        workDir ?? Path.GetDirectoryName(appPath), ref startupInfo, out ApplicationLoader.PROCESS_INFORMATION info))
                {
                    return null;
                }

                CloseHandle(info.hThread);
                CloseHandle(info.hProcess);
                return new ProcessInformation { dwProcessId = info.dwProcessId, dwThreadId = info.dwThreadId };
            }
            finally
            {
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }

                if (primaryToken != IntPtr.Zero)
                {
                    CloseHandle(primaryToken);
                }

                if (userToken != IntPtr.Zero)
                {
                    CloseHandle(userToken);
                }
            }
        }

        /// <summary>"DOMAIN\user" of the active session, empty when nobody is logged on.</summary>
        public static string GetUsernameForActiveSession()
        {
            return GetUsernameForSession(GetActiveSessionId());
        }

        /// <summary>"DOMAIN\user" of the session, empty when it has no user.</summary>
        public static string GetUsernameForSession(uint sessionId)
        {
            string user = QuerySessionString(sessionId, WTSUserName);
            if (string.IsNullOrEmpty(user))
            {
                return string.Empty;
            }

            string domain = QuerySessionString(sessionId, WTSDomainName);
            return string.IsNullOrEmpty(domain) ? user : $"{domain}\\{user}";
        }
    }
}
