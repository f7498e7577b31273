using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Torvabex.Client.Common.Logging;

namespace Torvabex.Client.Windowing.WPF
{
    /// <summary>
    /// Debug console window: shows the last <c>maxLines</c> log lines, coloured by <see cref="LogMessageType"/>.
    /// <see cref="ConsoleWriteLine"/> may be called from any thread; lines are added on the window's dispatcher.
    /// </summary>
    public partial class ConsoleWindowHost : Window
    {
        private readonly int _maxLines;

        public ConsoleWindowHost(string title, int maxLines)
        {
            InitializeComponent();
            Title = title;
            _maxLines = Math.Max(maxLines, 1);
            lstMessages.ItemsSource = Messages;
        }

        public ObservableCollection<ConsoleMessage> Messages { get; } = new ObservableCollection<ConsoleMessage>();

        /// <summary>The window's visibility, readable from any thread (the loggers read it from worker tasks).</summary>
        public new Visibility Visibility => Dispatcher.CheckAccess() ? base.Visibility : Dispatcher.Invoke(() => base.Visibility);

        public void ConsoleWriteLine(LogMessageType messageLogType, string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => ConsoleWriteLine(messageLogType, message));
                return;
            }

            Messages.Add(new ConsoleMessage(messageLogType, message, GetDisplayColor(messageLogType)));
            while (Messages.Count > _maxLines)
            {
                Messages.RemoveAt(0);
            }

            if (btnAutoScroll.IsChecked == true)
            {
                lstMessages.ScrollIntoView(Messages[Messages.Count - 1]);
            }
        }

        /// <summary>Errors red, warnings yellow, successes and information green, diagnostics light blue, the rest white.</summary>
        public static Brush GetDisplayColor(LogMessageType messageLevel)
        {
            switch (messageLevel)
            {
                case LogMessageType.Error:
                case LogMessageType.ERROR:
                case LogMessageType.eError:
                case LogMessageType.Exception:
                case LogMessageType.EXCEPTION:
                case LogMessageType.Critical:
                case LogMessageType.CRITICAL:
                case LogMessageType.CriticalError:
                case LogMessageType.Fatal:
                case LogMessageType.FatalError:
                case LogMessageType.Failure:
                    return Brushes.Red;
                case LogMessageType.Warning:
                case LogMessageType.WARNING:
                case LogMessageType.Warn:
                case LogMessageType.WARN:
                case LogMessageType.eWarning:
                    return Brushes.Yellow;
                case LogMessageType.Information:
                case LogMessageType.Success:
                    return Brushes.LightGreen;
                case LogMessageType.Diagnostic:
                case LogMessageType.Diagnostics:
                    return Brushes.LightBlue;
                default:
                    return Brushes.White;
            }
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            foreach (ConsoleMessage message in Messages)
            {
                sb.Append(message.Message).Append("\r\n");
            }

            Clipboard.SetText(sb.ToString());
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            Messages.Clear();
        }
    }

    /// <summary>One console line with its colour.</summary>
    public class ConsoleMessage
    {
        public ConsoleMessage(LogMessageType logType, string message, Brush foreground)
        {
            LogType = logType;
            Message = message;
            Foreground = foreground;
        }

        public LogMessageType LogType { get; }
        public string Message { get; }
        public Brush Foreground { get; }
    }
}
