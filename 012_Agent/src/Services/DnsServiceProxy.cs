/*
 * Owns the connection to the local DNS service: it creates a DnsServiceClient, connects it,
 * forwards messages over it and reconnects in the background after a failed connect or a dropped
 * connection. Connect replaces the client whenever it gets past the already-connected check and
 * hooks the client's ConnectionClosed event, which calls RetryConnection. RetryConnection keeps at
 * most one retry task running, and that task calls Connect(false) in a loop until the client is
 * connected or its token is cancelled. Shutdown sets the closing flag, cancels the token and
 * signals the wait handle before disconnecting. As a result, the ConnectionClosed event that
 * follows starts no new retry, and a waiting retry task wakes and exits. The proxy also listens
 * for license updates and internet state changes, and sends RestoreLocalDNS or SwitchLocalDNS
 * messages when the DoNotSwitchDns feature is licensed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Torvabex.Client.Common.Logging;
using LanraVik.One.MessageLib.Messaging;
using Agent.AppEvents;
using Agent.AppEvents.Events;
using Agent.Licensing;
using Torvabex.Client.Common.Network;
using Torvabex.DNS.Service.SDK;
using Torvabex.DNS.Service.SDK.Messages;
using Elsavex.Front.SDK.Model.Licensing;

namespace Agent.Services
{
    public class DnsServiceProxy : MessageLogSource
    {
        private App _messageEnv;
        private MessageHandlerRegistrar _registrar;
        private IAppEventDistributor _events;
        private LicenseManager? _licensing;
        /// <summary>
        /// Replaced on each connect attempt that gets past the already-connected check, and read by
        /// the retry loop on another thread while Connect swaps it.
        /// </summary>
        private volatile DnsServiceClient<App> _dnsClient;
        /// <summary>
        /// Wait handle for the pause between retries; Shutdown sets it so a pending wait ends at
        /// once instead of after the full interval. Being auto-reset, each Set releases one wait.
        /// </summary>
        private AutoResetEvent _autoEvent = new AutoResetEvent(false);
        private UserLicense _userLicense;
        /// <summary>
        /// Once set to true it stays true, and ConnectionClosed no longer starts retries.
        /// </summary>
        private volatile bool _isClosing = false;
        /// <summary>
        /// Current or most recent retry task; RetryConnection checks IsCompleted on it to avoid
        /// starting a second concurrent loop.
        /// </summary>
        private volatile Task? _retryTask = null;
        /// <summary>
        /// Token source of the running retry task; replaced for each new task and cancelled by
        /// Shutdown.
        /// </summary>
        private volatile CancellationTokenSource _cancellationTokenSource;

        public DnsServiceProxy(App messageEnvironment,
            MessageHandlerRegistrar registrar, IAppEventDistributor events, IMessageLog log) : base(log)
        {
            _messageEnv = messageEnvironment;
            _registrar = registrar;
            _events = events;
            // Captured once here; if the app controller has no license manager, the internet state
            // handler never sends anything.
            _licensing = messageEnvironment.AppController.LicenseManager;

            // When the license changes, UpdateLicense needs to be refreshed in the DNS service.
            _events.Subscribe(AppEventType.LicenseUpdated, OnLicenseUpdated);

            // When there has been a change in the network, the DNS forwarders yaml file
            // should be updated to match the new configuration.
            _events.Subscribe(AppEventType.InternetStateChanged, OnInternetStateChanged);
        }

        /// <summary>
        /// With keepTrying true, a failed connect is logged, a background retry is scheduled and
        /// false is returned. With keepTrying false the exception is rethrown; the retry loop calls
        /// it this way so it can log the failure and try again itself.
        /// </summary>
        public async Task<bool> Connect(bool keepTrying)
        {
            try
            {
                // An existing connected client is kept, so repeated calls return at once and do
                // not reset the connection.
                if (_dnsClient?.Connected == true)
                {
                    return true;
                }

                this.LogMessage(LogMessageType.DEBUG, $"DnsServiceProxy - Giving time for the  DNS Service to initialize...");
                // Blocks the calling thread for three seconds on every real attempt. It runs
                // before the first await, so even an awaiting caller is held synchronously for
                // that time.
                Thread.Sleep(3000);

                this.LogMessage(LogMessageType.DEBUG, $"DnsServiceProxy - Connecting to the DNS Service...");
                if (_dnsClient != null)
                {
                    // Unhooked so that the replaced client closing later does not reach this
                    // proxy's handler and start a retry.
                    _dnsClient.ConnectionClosed -= _dnsClient_ConnectionClosed;
                }

                this._dnsClient = new DnsServiceClient<App>(this._messageEnv, this._log, this._registrar);
                this._dnsClient.ConnectionClosed += _dnsClient_ConnectionClosed;
 
                var result = await this._dnsClient.Connect();
                // Any result other than Connected is turned into an exception, so the catch below
                // handles it like any other connect failure.
                if (result != Torvabex.DNS.Service.SDK.Model.OperationResult.Connected)
                {
                    throw new DnsServiceProxyException($"The DNS service did not connect: {result}");
                }

                this.LogMessage(LogMessageType.INFO, $"DnsServiceProxy - DNS Service is connected");
                return true;
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"DnsServiceProxy::Connect() - " + e.Message, e);

                if (keepTrying)
                {
                    this.LogMessage(LogMessageType.CRITICAL,
                        $"DnsServiceProxy - DnsService could not be reached. Will retry. DNS StartUp status shows '{DnsServiceRegState.StartUp}'");
                    RetryConnection();
                    return false;
                }
                else
                {
                    // Rethrown with its original stack trace for callers that do their own
                    // retrying, such as the retry loop.
                    throw;
                }
            }
        }

        public void Shutdown(bool stopDns = true)
        {
            try
            {
                // Set first so the ConnectionClosed event raised by the disconnect below does not
                // start a retry.
                _isClosing = true;
                _cancellationTokenSource?.Cancel();
                // Wakes a retry task blocked in its interval wait; the task then sees the
                // cancelled token and exits.
                _autoEvent.Set();

                if (stopDns)
                {
                    // throwOnError false lets shutdown continue to the disconnect even when the
                    // service is not connected.
                    this.SendMessage(new DnsStopMessage(true), throwOnError : false);
                    // The two-second pause gives the stop message time to be sent before the
                    // connection is closed.
                    Thread.Sleep(2000);
                }

                _dnsClient?.Disconnect();
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"DnsServiceProxy::Disconnect() - " + e.Message, e);
                // Unlike SendMessage with throwOnError false, any failure here reaches the caller
                // after it is logged.
                throw;
            }
        }




        private void _dnsClient_ConnectionClosed(Object? sender, EventArgs e)
        {
            try
            {
                this.LogMessage(LogMessageType.CRITICAL, "The local DNS service connection has closed");

                // Closures caused by Shutdown are ignored; any other closure starts the retry
                // loop, and RetryConnection returns early if a loop is already running.
                if (_isClosing == false)
                {
                    this.LogMessage(LogMessageType.DEBUG, $"DnsServiceProxy - Attempting to reconnect to the DNS Service...");
                    RetryConnection();
                }
            }
            catch (Exception ex)
            {
                this.LogMessage(LogMessageType.ERROR, $"DnsServiceProxy::_dnsClient_ConnectionClosed - Exception", ex);
            }
        }








        /// <summary>
        /// The Connected check rejects both a missing client and a disconnected one. With
        /// throwOnError false the failure is only logged and the caller continues.
        /// </summary>
        public void SendMessage(WSMessage message, bool throwOnError = true)
        {
            try
            {
                if (_dnsClient?.Connected != true)
                {
                    throw new DnsServiceProxyException($"Cannot send DNS message {message.MessageType}. " +
                        $"The DNS service is not connected.");
                }
                _dnsClient.SendMessage(message);
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"DnsServiceProxy::SendDnsMessage - ERROR: " + e.Message, e);
                if (throwOnError)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Passes the token, response action and override flag through to the client unchanged;
        /// unlike the other overload, it always rethrows after logging.
        /// </summary>
        public void SendMessage(WSMessage message, string messageToken, Action<WSMessage> tokenResponseAction, bool actionOverridesHandlers = true)
        {
            try
            {
                if (_dnsClient?.Connected != true)
                {
                    throw new DnsServiceProxyException(
                        $"SendDnsMessage(WSMessage, string, Action<WSMessage>, bool) - " +
                        $"Cannot send DNS message {message.MessageType}. The DNS service is not connected.");
                }
                _dnsClient.SendMessage(message, messageToken, tokenResponseAction, actionOverridesHandlers);
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"DnsServiceProxy::SendDnsMessage(WSMessage, string, Action<WSMessage>, bool) -ERROR: " + e.Message, e);
                throw;
            }
        }




        private void OnLicenseUpdated(object? sender, IAppEvent appEvent)
        {
            try
            {
                this.LogMessage(LogMessageType.DEBUG, $"DnsServiceProxy - Processing event {appEvent.EventType}");

                // A null payload keeps the previously stored license instead of clearing it.
                _userLicense = appEvent.GetEventData<UserLicense>() ?? _userLicense;
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"DnsServiceProxy::OnLicenseUpdated()", e);
            }
        }

        private void OnInternetStateChanged(object? sender, IAppEvent appEvent)
        {
            try
            {
                this.LogMessage(LogMessageType.DEBUG, $"DnsServiceProxy - Processing InternetStateChanged...");

                var eventData = appEvent.GetEventData<AgentNetworkStatus>();
                if (eventData == null)
                {
                    this.LogMessage(LogMessageType.WARN, $"DnsServiceProxy - No event data was found for event {appEvent.EventType}");
                    return;
                }

                if (_licensing == null)
                {
                    this.LogMessage(LogMessageType.DEBUG, $"DnsServiceProxy::OnInternetStateChanged() - There is no license available. Returning.");
                    return;
                }

                // Private and Disconnected are handled the same way; any status other than these
                // and Connected sends no message.
                if (eventData.CurrentInternetStatus == InternetStatus.Private ||
                    eventData.CurrentInternetStatus == InternetStatus.Disconnected)
                {
                    // Both branches act only when DoNotSwitchDns is licensed; otherwise nothing is
                    // sent.
                    if (_licensing.IsFeatureLicensed(LicenseTierFeatures.DoNotSwitchDns))
                    {
                        this.LogMessage(LogMessageType.CRITICAL, $"DnsServiceProxy - Internet status is {eventData.CurrentInternetStatus}. " +
                            $"Attempting to restore local DNS.");

                        // throwOnError true sends a not-connected failure to the catch below,
                        // where it is logged as an error for this handler.
                        this.SendMessage(new RestoreLocalDNSMessage(false), throwOnError: true);
                    }
                }
                else if (eventData.CurrentInternetStatus == InternetStatus.Connected)
                {
                    if (_licensing.IsFeatureLicensed(LicenseTierFeatures.DoNotSwitchDns))
                    {
                        this.LogMessage(LogMessageType.INFO, $"DnsServiceProxy - Internet status is {eventData.CurrentInternetStatus}. " +
                            $"Attempting to switch local DNS.");

                        // Switch the local DNS to our resolver.
                        this.SendMessage(new SwitchLocalDNSMessage(false), throwOnError: true);
                    }
                }
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"DnsServiceProxy::OnInternetStateChanged()", e);
            }
        }

        /// <summary>
        /// Why not connect to the DNS service incessantly without a wait? Because every exception
        /// and the experiences caused by it need to be handled properly, including the '/shutdown' command
        /// that will need to be sent. The DNS service may not be able to handle a steady stream
        /// of connections and attempts to connect. As a matter of fact, that's exactly  what it
        /// did in testing, it crashed the DNS service. So the service is forced at this point 
        /// to be patient. While ungraceful, this may be necessary in the proof-of-concept.
        /// </summary>
        private void RetryConnection()
        {
            try
            {
                // The lock makes the is-running check and the start of a new task one step, so a
                // failed Connect and a ConnectionClosed event racing here cannot both start loops.
                lock (this)
                {
                    if (_retryTask != null && _retryTask.IsCompleted == false)
                    {
                        return;
                    }

                    // Cancels the token of a finished task before replacing its source, so only
                    // the newest task holds a live token.
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource = new CancellationTokenSource();

                    _retryTask = GetConnectionRetryTask(_cancellationTokenSource.Token);
                    // GetConnectionRetryTask returns the task unstarted; it is started here while
                    // the lock is still held.
                    _retryTask.Start();
                }
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"DnsServiceProxy::RetryConnection() failed.", e);
            }
        }

        /// <summary>
        /// Returns an unstarted task whose loop calls Connect(false) until the client reports
        /// Connected or the token is cancelled.
        /// </summary>
        private Task GetConnectionRetryTask(CancellationToken cancellationToken)
        {
            var forever = new Task(() =>
            {
                string message;
                try
                {
                    this.LogMessage(LogMessageType.DEBUG, $"DnsServiceProxy - Connect DNS  retry task is running...");

                    int attempts = 1;
                    int retryTime = 3;

                    // Reads _dnsClient afresh on each pass, so the check tests the client created
                    // by the most recent Connect. Timing example: the 3-second wait here plus the
                    // 3-second sleep inside Connect means each failed attempt takes at least about
                    // six seconds.
                    while (_dnsClient.Connected == false && cancellationToken.IsCancellationRequested == false)
                    {
                        this.LogMessage(LogMessageType.DEBUG, $"DnsServiceProxy - Will retry connection in {retryTime} seconds");

                        // Returns after retryTime seconds, or earlier when Shutdown signals the
                        // event; the token check just after tells the two cases apart.
                        _autoEvent.WaitOne(TimeSpan.FromSeconds(retryTime));
                        if (cancellationToken.IsCancellationRequested == true)
                        {
                            break;
                        }

                        try
                        {
                            // Wait turns a failed connect into an AggregateException, which is
                            // caught here so the loop goes on to the next attempt.
                            this.Connect(false).Wait();
                        }
                        catch (Exception e)
                        {
                            this.LogMessage(LogMessageType.ERROR, $"DnsServiceProxy - Retry task failed to connect.", e);
                            this.LogMessage(LogMessageType.CRITICAL, $"DnsServiceProxy - DnsService could not be reached. DNS StartUp status shows '{DnsServiceRegState.StartUp}'");
                        }

                        attempts++;
                    }
                }
                catch (Exception e)
                {
                    this.LogMessage(LogMessageType.ERROR, $"DnsServiceProxy - Exception caught in connection retry task.", e);
                }

                // The exit message separates cancellation from a loop that ended because the
                // client connected or because the outer catch stopped it.
                message = cancellationToken.IsCancellationRequested == true ?
                    "DnsServiceProxy - retry task has been cancelled."
                    :
                    "DnsServiceProxy - retry task is exiting.";

                this.LogMessage(LogMessageType.DEBUG, message);
            });

            return forever;
        }
    }

    /// <summary>
    /// Thrown by the proxy when the service is not connected or a connect returns anything but
    /// Connected. Connect and the send methods log it before rethrowing or swallowing it.
    /// </summary>
    public class DnsServiceProxyException : Exception
    {
        public DnsServiceProxyException() { }

        public DnsServiceProxyException(string message) : base(message) { }

        public DnsServiceProxyException(string message, Exception innerException) : base(message, innerException) { }
    }
}
