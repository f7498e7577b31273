using System.Text;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Helpers;

namespace Torvabex.Client.Common.Logging
{
    /// <summary>One log record.</summary>
    public class FileLogMsg
    {
        public FileLogMsg()
        {
            MessageTime = DateTime.Now;
        }

        public FileLogMsg(LogMessageType type, string message, Exception exception = null) : this()
        {
            MessageLevel = type;
            Message = message;
            Exception = exception;
        }

        public LogMessageType MessageLevel { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public DateTime MessageTime { get; set; }

        public bool IsVerbose => MessageLevel is LogMessageType.Verbose or LogMessageType.Trace or LogMessageType.Detail or LogMessageType.DETAILED;

        public override string ToString()
        {
            return $"{MessageTime:yyyy-MM-dd HH:mm:ss.fff} [{MessageLevel}] {Message}{(Exception == null ? string.Empty : Environment.NewLine + Exception)}";
        }
    }

    /// <summary>
    /// Writes a log file a day into {logFolderPath}/{appName}; with a key, each record is AES-encrypted and written as a base64 line.
    /// </summary>
    public class FileLogger
    {
        private readonly object _sync = new object();
        private readonly string _folder;
        private readonly string _appName;
        private readonly AESKeyParams _aes;
        private StreamWriter _writer;
        private string _writerPath;
        private string _header;
        private bool _stopped;

        public FileLogger(string logFolderPath, string appName) : this(logFolderPath, appName, null)
        {
        }

        public FileLogger(string logFolderPath, string appName, AESKeyParams aes)
        {
            _folder = Path.Combine(logFolderPath, appName);
            _appName = appName;
            _aes = aes;
            Directory.CreateDirectory(_folder);
        }

        /// <summary>Deletes the app's log folder under <paramref name="logFolderPath"/> with its files.</summary>
        public static void PurgeLogFolders(string logFolderPath, string appName)
        {
            DirectoryHelper.DeleteDirectory(Path.Combine(logFolderPath, appName));
        }

        /// <summary>The text written at the top of each new log file.</summary>
        public void SetStandardLogHeader(string header)
        {
            _header = header;
        }

        public void LogMessage(FileLogMsg msg, bool flush)
        {
            lock (_sync)
            {
                if (_stopped)
                {
                    return;
                }

                StreamWriter writer = GetWriter();
                writer.WriteLine(Encode(msg.ToString()));
                if (flush)
                {
                    writer.Flush();
                }
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _stopped = true;
                _writer?.Dispose();
                _writer = null;
            }
        }

        private StreamWriter GetWriter()
        {
            string path = Path.Combine(_folder, $"{_appName}_{DateTime.Now:yyyyMMdd}.log");
            if (_writer == null || _writerPath != path)
            {
                _writer?.Dispose();
                bool isNew = !File.Exists(path);
                _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
                _writerPath = path;
                if (isNew && !string.IsNullOrEmpty(_header))
                {
                    _writer.WriteLine(Encode(_header));
                }
            }

            return _writer;
        }

        private string Encode(string text)
        {
            return _aes == null ? text : Convert.ToBase64String(AESEncryption.EncryptStringToBytes(text, _aes));
        }
    }

    /// <summary>A small local text log, used before the main logger exists.</summary>
    public static class LocalLog
    {
        private static readonly object Sync = new object();

        /// <summary>Appends <paramref name="message"/> to the file <paramref name="logName"/>, first emptying it if asked.</summary>
        public static void AddMessage(string message, string logName, bool newLine, bool clearPrevious)
        {
            lock (Sync)
            {
                string text = newLine ? message + Environment.NewLine : message;
                if (clearPrevious)
                {
                    File.WriteAllText(logName, text);
                }
                else
                {
                    File.AppendAllText(logName, text);
                }
            }
        }
    }
}
