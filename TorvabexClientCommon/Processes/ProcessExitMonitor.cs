using System.Diagnostics;
using Torvabex.Client.Common.Logging;

namespace Torvabex.Client.Common.Processes
{
    /// <summary>Payload of <see cref="ProcessExitMonitor.ProcessExited"/>.</summary>
    public class ProcessExitedEventArgs : EventArgs
    {
        public ProcessExitedEventArgs(string exePath)
        {
            ExePath = exePath;
        }

        public string ExePath { get; }
    }

    /// <summary>Payload of <see cref="ProcessExitMonitor.ProcessMonitorException"/>.</summary>
    public class ProcessExceptionArgs : EventArgs
    {
        public ProcessExceptionArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>
    /// Watches for a process started from an executable path. Once <see cref="Monitor"/> has seen it running, it raises
    /// <see cref="ProcessExited"/> when no such process is left, and stops.
    /// </summary>
    public class ProcessExitMonitor : MessageLogSource
    {
        private readonly string _exePath;
        private readonly object _sync = new object();
        private Timer _timer;
        private bool _seenRunning;

        public ProcessExitMonitor(string exePath, IMessageLog log) : base(log)
        {
            _exePath = exePath;
        }

        public event EventHandler<ProcessExitedEventArgs> ProcessExited;
        public event EventHandler<ProcessExceptionArgs> ProcessMonitorException;

        /// <summary>True when a process named <paramref name="processName"/> runs from <paramref name="directory"/>.</summary>
        public static bool IsRunning(string processName, string directory)
        {
            string fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            return FindPaths(processName).Any(path => string.Equals(Path.GetDirectoryName(path), fullDirectory, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Checks every <paramref name="intervalMs"/> milliseconds; a new call restarts the watch.</summary>
        public void Monitor(int intervalMs)
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _seenRunning = false;
                _timer = new Timer(_ => Check(), null, 0, intervalMs);
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Check()
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(_exePath);
                bool running = FindPaths(name).Any(path => string.Equals(path, Path.GetFullPath(_exePath), StringComparison.OrdinalIgnoreCase));
                lock (_sync)
                {
                    if (_timer == null)
                    {
                        return;
                    }

                    if (running)
                    {
                        _seenRunning = true;
                        return;
                    }

                    if (!_seenRunning)
                    {
                        return;
                    }

                    _timer.Dispose();
                    _timer = null;
                }

                LogMessage(LogMessageType.Warning, $"ProcessExitMonitor - '{_exePath}' has exited.");
                ProcessExited?.Invoke(this, new ProcessExitedEventArgs(_exePath));
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "ProcessExitMonitor - The check failed.", ex);
                ProcessMonitorException?.Invoke(this, new ProcessExceptionArgs(ex));
            }
        }

        /// <summary>Executable paths of the running processes with that name; processes that cannot be opened are skipped.</summary>
        private static List<string> FindPaths(string processName)
        {
            var paths = new List<string>();
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                try
                {
                    string path = process.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(path))
                    {
                        paths.Add(path);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    process.Dispose();
                }
            }

            return paths;
        }
    }
}
