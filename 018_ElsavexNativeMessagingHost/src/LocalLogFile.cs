using System;
using Torvabex.Client.Common.Logging;

namespace Elsavex.NativeMessagingHost
{
    // A wrapper for the LocalLog in the Client.Common library.
    // It exists only to maintain a static file name.
    public class LocalLogFile
    {
        private string _logName;
        public LocalLogFile(string logFileName, bool clearPrevious = true)
        {
            _logName = logFileName;
            LocalLog.AddMessage(DateTime.Now.ToString(), _logName, true, clearPrevious);
        }

        public void LogLocal(string message, bool newLine = true, bool clearPreviousLogs = false)
        {
            LocalLog.AddMessage(message, _logName, newLine, clearPreviousLogs);
        }
    }
}
