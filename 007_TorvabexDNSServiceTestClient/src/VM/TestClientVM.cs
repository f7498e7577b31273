/*
 * Drives the test client window: it connects to the DNS service, lists the message types the
 * service reports, sends the selected type with an edited JSON payload, and writes traffic and
 * errors to a ConsoleLogVM. Connecting creates a new DnsServiceClient that logs through this view
 * model, subscribes to its events and asks for the message types. The response fills MessageTypes
 * and selects the first entry, which loads that entry's payload template into CurrentTemplate.
 * Other received messages are written to the console as JSON, except heartbeats while they are
 * ignored. Command enabled states follow the client's Connected flag and are requeried on the UI
 * thread after connection changes.
 */
using Torvabex.Client.Common.Logging;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.Service.Lib.WebMessaging.MessagePayloads;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Torvabex.DNS.Service.TestClient.VM
{
    public class TestClientVM : ViewModelBase, IMessageLog
    {
        private Model.DnsServiceClient? _dnsClient;
        private ObservableCollection<WsMessageInfo> _messageTypes = new ObservableCollection<WsMessageInfo>();
        private ConsoleLogVM? _consoleWindowVM;
        private Dispatcher _dispatcher;
        private WsMessageInfo? _selectedMessage = null;
        private string? _currentTemplate;

        public TestClientVM()
        {
            ConnectCommand = new RelayCommand((param) => { return CanExecuteStartCommand(param); }, (param) => OnConnectCommand());
            DisconnectCommand = new RelayCommand((param) => { return CanExecuteStopCommand(param); }, (param) => OnDisconnectCommand());
            SendCommand = new RelayCommand((param) => { return CanExecuteSendCommand(param); }, (param) => OnSendCommand());
            ClearOutputCommand = new RelayCommand((param) => { return true; }, (param) => OnClearOutputCommand());
            _consoleWindowVM = new ConsoleLogVM();
            // Captured here so that callbacks from other threads can be posted back to the thread
            // that built the view model.
            _dispatcher = Dispatcher.CurrentDispatcher;
            // Heartbeats are kept out of the console unless this is turned off.
            IgnoreHeartbeats = true;
        }

        public ConsoleLogVM ConsoleWindowVM
        {
            get
            {
                return _consoleWindowVM;
            }
        }

        public ObservableCollection<WsMessageInfo> MessageTypes { get { return _messageTypes; } }

        public WsMessageInfo? SelectedMessage
        {
            get
            {
                return _selectedMessage;
            }

            set
            {
                _selectedMessage = value;
                // Changing the selection replaces any edited payload with the new type's template,
                // or with null when nothing is selected.
                CurrentTemplate = _selectedMessage?.PayloadTemplate;
                NotifyPropertyChanged();
            }
        }

        public string? CurrentTemplate
        {
            get
            {
                return _currentTemplate;
            }

            set
            {
                _currentTemplate = value;
                NotifyPropertyChanged();
            }
        }

        public string ServiceUrl
        {
            get
            {
                // Returns "not connected" when there is no client or when its URL is null or
                // empty.
                if (!string.IsNullOrEmpty(_dnsClient?.ServiceURL))
                    return _dnsClient?.ServiceURL!;
                return "not connected";
            }
        }

        public bool IgnoreHeartbeats { get; set; }

        #region commands
        public ICommand ConnectCommand { get; }
        public ICommand DisconnectCommand { get; }
        public ICommand SendCommand { get; }
        public ICommand ClearOutputCommand { get; }
        #endregion

        #region private
        private async void OnConnectCommand()
        {
            try
            {
                // Detaching from the old client stops its events from reaching this view model
                // after it is replaced.
                if (_dnsClient != null)
                {
                    _dnsClient.MessageReceived -= _dnsClient_MessageReceived;
                    _dnsClient.ConnectionClosed -= _dnsClient_ConnectionClosed;
                }

                // The new client is given this view model as its message log.
                _dnsClient = new Model.DnsServiceClient(this);
                _dnsClient.MessageReceived += _dnsClient_MessageReceived;
                _dnsClient.ConnectionClosed += _dnsClient_ConnectionClosed;
                await _dnsClient.Connect();

                //get the service message types
                _dnsClient.SendMessage(new WSMessage(WSMessageType.GET_MESSAGE_TYPES));
                NotifyPropertyChanged(nameof(ServiceUrl));
            }
            catch (Exception ex)
            {
                // Connection failures are written to the console, and the command states are
                // requeried whether or not the connection succeeded.
                LogMessage(this, LogMessageType.Error, ex.Message, ex);
            }

            RaiseCanExecuteChanged();
        }

        private void OnDisconnectCommand()
        {
            try
            {
                _dnsClient?.Disconnect();
                RaiseCanExecuteChanged();
                NotifyPropertyChanged(nameof(ServiceUrl));
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Error, ex.Message, ex);
            }
        }

        private void OnClearOutputCommand()
        {
            _consoleWindowVM.ClearMessagesCommand.Execute(null);
        }

        private void OnSendCommand()
        {
            try
            {
                if (SelectedMessage is null)
                    return;

                // The text is sent as the user edited it, not as the type's original template.
                string? strPayload = _currentTemplate;
                WSMessage? message = null;

                // A null or empty payload sends a message carrying only the type. Otherwise the
                // text must parse as JSON, and if it does not, the parse error is logged and
                // nothing is sent.
                if(string.IsNullOrEmpty(strPayload))
                {
                    message = new WSMessage(SelectedMessage.MessageType);
                }
                else
                {
                    message = new WSPayloadMessage<JToken>(SelectedMessage.MessageType, JToken.Parse(strPayload));
                }

                _dnsClient!.SendMessage(message);
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Error, ex.Message, ex);
            }
        }

        /// <summary>
        /// Connect is enabled when there is no client or the client is not connected; Send and
        /// Disconnect need a connected client.
        /// </summary>
        private bool CanExecuteSendCommand(object param)
        {
            return _dnsClient?.Connected ?? false;
        }

        private bool CanExecuteStopCommand(object param)
        {
            return _dnsClient?.Connected == true;
        }

        private bool CanExecuteStartCommand(object param)
        {
            return _dnsClient?.Connected != true;
        }

        private void _dnsClient_MessageReceived(object? sender, Model.DnsServiceMessageEventArgs e)
        {
            try
            {
                // The message-types response is handled here and never written to the console. The
                // list is updated on the thread that created the view model, because the
                // collection is bound to the window.
                if (e.Message?.MessageType == WSMessageType.GET_MESSAGE_TYPES_RESPONSE)
                {
                    var messageTypeInfo = e.Message!.Payload.ToObject<List<WsMessageInfo>>();

                    if (!_dispatcher.CheckAccess())
                    {
                        _dispatcher.BeginInvoke(() =>
                        {
                            UpdateMessageTypes(messageTypeInfo);
                        });
                    }
                    else
                    {
                        UpdateMessageTypes(messageTypeInfo);
                    }
                    return;
                }
                else if(IgnoreHeartbeats && e.Message?.MessageType == WSMessageType.HEARTBEAT)
                {
                    return;
                }

                // Any other message is written to the console at Debug level as its JSON text.
                _consoleWindowVM.ConsoleWriteLine(LogMessageType.Debug, $"{e.Message!.ToJSON()}");
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Error, ex.Message, ex);
            }
        }

        private void RaiseCanExecuteChanged()
        {
            // When called from another thread, the requery is posted to the view model's thread
            // instead of run directly.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke(() =>
                {
                    CommandManager.InvalidateRequerySuggested();
                });

                return;
            }

            CommandManager.InvalidateRequerySuggested();
        }

        private void _dnsClient_ConnectionClosed(object? sender, EventArgs e)
        {
            try
            {
                LogMessage(this, LogMessageType.Debug, "DNS client connection has closed");
                RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Error, ex.Message, ex);
            }
        }

        private void UpdateMessageTypes(List<WsMessageInfo> messages)
        {
            try
            {
                // Replaces the whole list and leaves out types without registered handlers; for
                // example, five reported types with two handled leave two. Selection then moves to
                // the first remaining type, or to null when none remain.
                _messageTypes.Clear();
                messages.ForEach((info) =>
                {
                    if (info.HasRegisteredHandlers)
                        _messageTypes.Add(info);
                });
                SelectedMessage = _messageTypes.FirstOrDefault();
            }
            catch (Exception ex)
            {
                LogMessage(this, LogMessageType.Error, ex.Message, ex);
            }
        }
        #endregion

        /// <summary>
        /// A call with an exception writes two console lines: the message wrapped as Exception
        /// caught: '...', then at most the first 200 characters of the exception's full text.
        /// </summary>
        public void LogMessage(object sender, LogMessageType messageLogType, string message, Exception? exception = null)
        {
            if (exception != null)
            {
                message = $"Exception caught: '{message}'";
            }


            _consoleWindowVM.ConsoleWriteLine(messageLogType, message);

            if (exception != null)
            {
                string exceptionText = exception.ToString();
                _consoleWindowVM.ConsoleWriteLine(messageLogType, exceptionText.Length > 200 ? exceptionText.Substring(0, 200) : exceptionText);
            }
        }
    }
}
