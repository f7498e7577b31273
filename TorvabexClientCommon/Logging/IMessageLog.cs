namespace Torvabex.Client.Common.Logging
{
    /// <summary>The logging sink that most classes receive.</summary>
    public interface IMessageLog
    {
        void LogMessage(object sender, LogMessageType messageLogType, string message, Exception exception = null);
    }

    /// <summary>Sender-based logger used by the messaging libraries, one method per level.</summary>
    public interface IClientMessageLog
    {
        void LogInfo(object sender, string message);
        void LogAllGood(object sender, string message);
        void LogCritical(object sender, string message);
        void LogVerbose(object sender, string message, Exception ex = null);
        void LogWarning(object sender, string message, Exception ex = null);
        void LogError(object sender, string message, Exception ex = null);
        void LogException(object sender, string message, Exception ex = null);
        void Log(object sender, LogMsg message);
    }

    /// <summary>A level, a text and an optional exception.</summary>
    public class LogMsg : EventArgs
    {
        public LogMsg(LogMessageType type, string message, Exception exception = null)
        {
            MessageType = type;
            Message = message;
            Exception = exception;
        }

        public LogMessageType MessageType { get; }
        public string Message { get; }
        public Exception Exception { get; }
    }

    /// <summary>Adapts an <see cref="IMessageLog"/> to <see cref="IClientMessageLog"/>.</summary>
    public class ClientMessageLogConverter : IClientMessageLog
    {
        private readonly IMessageLog _log;

        public ClientMessageLogConverter(IMessageLog log)
        {
            _log = log;
        }

        public void LogInfo(object sender, string message) => _log?.LogMessage(sender, LogMessageType.Info, message);
        public void LogAllGood(object sender, string message) => _log?.LogMessage(sender, LogMessageType.Success, message);
        public void LogCritical(object sender, string message) => _log?.LogMessage(sender, LogMessageType.Critical, message);
        public void LogVerbose(object sender, string message, Exception ex = null) => _log?.LogMessage(sender, LogMessageType.Verbose, message, ex);
        public void LogWarning(object sender, string message, Exception ex = null) => _log?.LogMessage(sender, LogMessageType.Warning, message, ex);
        public void LogError(object sender, string message, Exception ex = null) => _log?.LogMessage(sender, LogMessageType.Error, message, ex);
        public void LogException(object sender, string message, Exception ex = null) => _log?.LogMessage(sender, LogMessageType.Exception, message, ex);
        public void Log(object sender, LogMsg message) => _log?.LogMessage(sender, message.MessageType, message.Message, message.Exception);
    }

    /// <summary>Base class of the classes that log through a protected LogMessage and keep the sink in _log.</summary>
    public abstract class MessageLogSource
    {
        protected IMessageLog _log;

        protected MessageLogSource(IMessageLog log)
        {
            _log = log;
        }

        protected void LogMessage(LogMessageType type, string message, Exception exception = null)
        {
            _log?.LogMessage(this, type, message, exception);
        }
    }
}
