using Agent.Logging;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elsavex.Client.Common.Logging
{
    /// <summary>
    /// Proxy class for distributing logs to their destination.
    /// </summary>
    public class Loggregator : ILogDistributor
    {
        #region Fields
        /// <summary>
        /// The synchronized collection lets observers be added or removed while messages are logged
        /// from other threads.
        /// </summary>
        private SynchronizedCollection<ILogObserver> _logObservers;

        // Elsavex file logger
        private FileLogger? _fileLogger;
        #endregion

        #region Methods
        ///<inheritdoc/>
        public Loggregator() : base()
        {
            _logObservers = new SynchronizedCollection<ILogObserver>();
        }

        ///<inheritdoc/>
        public void Initialize(string logFolderPath, string appName, string standardLogHeader, AESKeyParams? aes = null)
        {
            lock (this)
            {
                if (_fileLogger != null)
                    throw new InvalidOperationException($"{nameof(Loggregator)}::{nameof(Initialize)}() - Already initialized");

                // Create new logger
                _fileLogger = new FileLogger(logFolderPath, appName, aes);

                // Set standard log header for this userAgent
                if (!String.IsNullOrEmpty(standardLogHeader))
                {
                    _fileLogger.SetStandardLogHeader(standardLogHeader);
                }
            }
        }

        ///<inheritdoc/>
        public void Stop()
        {
            lock (this)
            {
                // After Stop, messages still reach observers but are no longer written to file.
                // Initialize may then be called again.
                if (_fileLogger != null)
                {
                    _fileLogger.Stop();
                    _fileLogger = null;
                }
            }
        }

        /// <inheritdoc/>
        public static void PurgeLogs(string logFolderPath, string appName)
        {
            FileLogger.PurgeLogFolders(logFolderPath, appName);
        }

        /// <inheritdoc/>
        public void AddLogObserver(ILogObserver log)
        {
            _logObservers.Add(log);
        }

        /// <inheritdoc/>
        public bool RemoveLogObserver(ILogObserver log)
        {
            return _logObservers.Remove(log);
        }

        /// <inheritdoc/>
        public void LogMessage(object? sender, LogMessageType messageLogType, string message, Exception? exception = null)
        {
            Distribute(sender, messageLogType, message, exception);

            // The file logger is read without the lock, so a concurrent Stop can make a message go
            // unwritten.
            _fileLogger?.LogMessage(new FileLogMsg(messageLogType, message, exception), true);
        }

        /// <summary>
        /// A request for multiple (albeit the same) loggers to log a message.
        /// </summary>
        /// <param name="sender">The object that the log is coming from.</param>
        /// <param name="message">message specific to the message log type and the caller object</param>
        /// <param name="exception">exception being passed along if it exists</param>
        private void Distribute(object? sender, LogMessageType messageLogType, string message, Exception? exception)
        {
            try
            {
                foreach (ILogObserver logger in _logObservers)
                {
                    logger.OnLogMessage(this, sender, messageLogType, message, exception);
                }
            }
            catch { /* swallow exceptions and keep going */ }
        }
        #endregion
    }
} 
