using Torvabex.Client.Common.Logging;

using Sentry;

using System;

namespace Agent.Logging
{
    /// <summary>
    /// Report logging exceptions and warnings to Sentry
    /// </summary>
    class SentryLogObserver : ILogObserver
    {
        public void OnLogMessage(ILogDistributor caller, object sender, LogMessageType messageLogType, string message, Exception exception = null)
        {
            // Messages without an exception are never sent. Only warnings and errors that carry an
            // exception reach Sentry.
            if (exception == null)
                return;

            switch (messageLogType)
            {
                case LogMessageType.Warning:
                case LogMessageType.Error:
                case LogMessageType.CriticalError:
                    CaptureException(message, exception);
                    break;
            }
        }

        // Can't pass exceptions raised when logging an exception to the log, so we just eat them here
        public static Exception CaptureException(string message, Exception exception)
        {
            try
            {
                SentrySdk.CaptureException(exception, s => s.SetExtra("ContextMessage", message));
                return null;
            }
            catch (Exception e)
            {
                // The failure is returned rather than logged or thrown, since logging it here
                // could re-enter this observer. A null result means the capture succeeded.
                return e;
            }
        }
    }
}
