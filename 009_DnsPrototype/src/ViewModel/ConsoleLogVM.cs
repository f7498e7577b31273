/*
 * Holds the console's log lines as a bound collection of coloured messages, with commands to clear
 * them, or to copy them all and open them in an external editor. Writes may come from any thread
 * and are marshalled to the application dispatcher before they touch the collection. Selecting a
 * message turns auto-scrolling off, and clearing the selection turns it back on.
 */
using Torvabex.Client.Common.Logging;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DnsPrototype.ViewModel
{
    internal class ConsoleLogVM : ViewModelBase
    {
        private Dispatcher _dispatcher;
        public ObservableCollection<ConsoleMessage> Messages { get; }
        private ConsoleMessage _selectedMessage;

        public ConsoleMessage SelectedMessage
        {
            get => _selectedMessage;
            set
            {
                if (value != _selectedMessage)
                {
                    _selectedMessage = value;
                    AutoScrollMessages = _selectedMessage == null;
                    NotifyPropertyChanged(nameof(SelectedMessage));
                }
            }
        }

        bool _autoScrollMessages;

        public bool AutoScrollMessages
        {
            get => _autoScrollMessages;
            set
            {
                if (_autoScrollMessages != value)
                {
                    _autoScrollMessages = value;
                    NotifyPropertyChanged(nameof(AutoScrollMessages));
                }
            }
        }

        public RelayCommand OpenTextEditorCommand { get; set; }
        public RelayCommand ClearMessagesCommand { get; set; }

        public ConsoleLogVM()
        {
            _autoScrollMessages = true;
            _dispatcher = Dispatcher.CurrentDispatcher;
            Messages = new ObservableCollection<ConsoleMessage>();
            // Both commands can always execute.
            OpenTextEditorCommand = new RelayCommand(param =>
            {
                return true;
            }, param =>
            {
                this.OpenTextEditorExecuted();
            });
            ClearMessagesCommand = new RelayCommand(param =>
            {
                return true;
            }, param =>
            {
                this.ClearMessagesCommandExecuted();
            });
        }

        public void ConsoleWriteLine(LogMessageType messageLevel, string message, Brush fg)
        {
            // On the UI thread the message is added directly. Otherwise this same call is queued
            // on the dispatcher, where CheckAccess then passes. With no running application the
            // message is dropped. The background is always black.
            if (System.Windows.Application.Current?.Dispatcher?.CheckAccess() ?? false)
                this.Messages.Add(new ConsoleMessage(messageLevel, message, fg, Brushes.Black));
            else
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(() => { ConsoleWriteLine(messageLevel, message, fg); }, DispatcherPriority.Normal);
        }

        public void ConsoleWriteLine(LogMessageType messageLogType, string message)
        {
            // Picks the foreground from the message type; for example, Warning becomes yellow.
            this.ConsoleWriteLine(messageLogType, message, GetDisplayColor(messageLogType));
        }
        public static Brush GetDisplayColor(LogMessageType messageLevel)
        {
            switch (messageLevel)
            {
                // Any unlisted type shares the Informational branch and renders white.
                default:
                case LogMessageType.Informational:
                    return Brushes.White;
                case LogMessageType.Error:
                    return Brushes.Red;
                case LogMessageType.Warning:
                    return Brushes.Yellow;
                case LogMessageType.Success:
                    return Brushes.LightGreen;
            }
        }

        /// <summary>
        /// Joins every message with CRLF line endings and puts the text on the clipboard. It
        /// returns the builder so the caller can reuse the same text.
        /// </summary>
        private StringBuilder CopyAllMessages()
        {
            StringBuilder sb = new StringBuilder();
            foreach (ConsoleMessage message in this.Messages)
                sb.Append($"{message.Message}\r\n");
            Clipboard.SetText(sb.ToString());
            return sb;
        }
        private void CopyCommand_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            Clipboard.SetText(SelectedMessage?.Message);
        }


        private void CopyCommand_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            // Copying is enabled only while a message is selected.
            e.CanExecute = SelectedMessage != null;
        }

        private void OpenTextEditorExecuted()
        {
            // As a side effect of CopyAllMessages, opening the log in the editor also leaves the
            // full log on the clipboard.
            string allMsgs = CopyAllMessages().ToString();
            allMsgs.ShowExternal();
        }

        private void ClearMessagesCommandExecuted()
        {
            this.Messages.Clear();
        }

    }


    /// <summary>
    /// One rendered console line; its brushes are set at creation by ConsoleWriteLine.
    /// </summary>
    public class ConsoleMessage
    {
        public bool IsSelected { get; set; }
        public LogMessageType LogType { get; set; }
        public string Message { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }

        public ConsoleMessage(LogMessageType logType, string message, Brush fg, Brush bg)
        {
            this.LogType = logType;
            this.Message = message;
            this.Foreground = fg;
            this.Background = bg;
        }
    }
}
