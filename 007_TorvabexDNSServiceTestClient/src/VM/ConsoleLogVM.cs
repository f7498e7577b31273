/*
 * Keeps the console's list of coloured log lines that the window binds to, with commands to clear
 * the list or open all of its text externally. Writers on any thread call ConsoleWriteLine, which
 * adds to the collection only on the application dispatcher and queues itself there when called
 * from elsewhere. Selecting a line turns auto-scroll off and clearing the selection turns it back
 * on, so a line being read is not scrolled away.
 */
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Extensions;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using StringBuilder = System.Text.StringBuilder;

namespace Torvabex.DNS.Service.TestClient.VM
{
    public class ConsoleLogVM : ViewModelBase
    {
        private Dispatcher _dispatcher;
        private ConsoleMessage? _selectedMessage;
        private bool _autoScrollMessages;

        public ConsoleLogVM()
        {
            _autoScrollMessages = true;
            _dispatcher = Dispatcher.CurrentDispatcher;
            Messages = new ObservableCollection<ConsoleMessage>();
            OpenTextEditorCommand = new RelayCommand(
                (param) => { return true; },
                (param) => OpenTextEditorExecuted());
            ClearMessagesCommand = new RelayCommand(
                (param) => { return true; },
                (param) => ClearMessagesCommandExecuted())
            ;
        }

        public ObservableCollection<ConsoleMessage> Messages { get; }
        public ConsoleMessage SelectedMessage
        {
            get
            {
                return _selectedMessage;
            }

            set
            {
                if (value != _selectedMessage)
                {
                    _selectedMessage = value;
                    AutoScrollMessages = _selectedMessage == null;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool AutoScrollMessages
        {
            get { return _autoScrollMessages; }
            set
            {
                if (_autoScrollMessages != value)
                {
                    _autoScrollMessages = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public RelayCommand OpenTextEditorCommand { get; set; }
        public RelayCommand ClearMessagesCommand { get; set; }
        /// <summary>
        /// On the UI thread it adds one line with a black background; otherwise it posts the same
        /// call to the dispatcher, where it takes the first branch. If there is no application or
        /// dispatcher, the line is dropped.
        /// </summary>
        public void ConsoleWriteLine(LogMessageType messageLevel, string message, Brush fg )
        {
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
            {
                Messages.Add(new ConsoleMessage(messageLevel, message, fg, Brushes.Black));
            }
            else
            {
                Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    ConsoleWriteLine(messageLevel, message, fg);
                });
            }
        }
        /// <summary>
        /// The foreground brush comes from the message level through GetDisplayColor.
        /// </summary>
        public void ConsoleWriteLine(LogMessageType messageLogType, string message)
        {
            ConsoleWriteLine(messageLogType, message, GetDisplayColor(messageLogType));
        }
        

        /// <summary>
        /// Error and FatalError share red, and Debug and any level not listed are white.
        /// </summary>
        public static Brush GetDisplayColor(LogMessageType messageLevel)
        {
            switch (messageLevel)
            {
                case LogMessageType.Debug:
                    return Brushes.White;
                case LogMessageType.Diagnostic:
                    return Brushes.LightBlue;
                case LogMessageType.Error:
                case LogMessageType.FatalError:
                    return Brushes.Red;
                case LogMessageType.Warning:
                    return Brushes.Yellow;
                case LogMessageType.Information:
                    return Brushes.LightGreen;
                default:
                    return Brushes.White;
            }
        }

        /// <summary>
        /// Each message ends with CRLF, so three messages give three lines with a trailing line
        /// break. The text is put on the clipboard before the builder is returned.
        /// </summary>
        private StringBuilder CopyAllMessages()
        {
            var sb = new StringBuilder();

            foreach (ConsoleMessage message in Messages)
            {
                sb.Append($"{message.Message}\r\n");
            }

            Clipboard.SetText(sb.ToString());
            return sb;
        }
        /// <summary>
        /// Copies only the selected line's text.
        /// </summary>
        private void CopyCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Clipboard.SetText(SelectedMessage?.Message);
        }

        private void CopyCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Copy is offered only while a line is selected.
            e.CanExecute = SelectedMessage != null;
        }

        private void OpenTextEditorExecuted()
        {
            // Copies every line to the clipboard and passes the same text to ShowExternal with
            // true.
            CopyAllMessages().ToString().ShowExternal(true);
        }

        private void ClearMessagesCommandExecuted()
        {
            Messages.Clear();
        }
    }

    /// <summary>
    /// One line of console output with its level, text and brushes; ConsoleWriteLine always gives
    /// it a black background.
    /// </summary>
    public class ConsoleMessage
    {
        public ConsoleMessage(LogMessageType logType, string message, Brush fg, Brush bg)
        {
            LogType = logType;
            Message = message;
            Foreground = fg;
            Background = bg;
        }
        public bool IsSelected { get; set; }
        public LogMessageType LogType { get; set; }
        public string Message { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
    }
}
