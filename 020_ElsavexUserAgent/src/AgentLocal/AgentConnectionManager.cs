using System;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Torvabex.Client.Common.Logging;

using LanraVik.One.MessageLib.Messaging;
using Agent.UserAgent;
using Agent.WebMessaging.Messages;

namespace Elsavex.UserAgent.AgentLocal
{
    /// <summary>
    /// Exception thrown when an error occurs during local connection
    /// service setup
    /// </summary>
    public class AgentConnectionException : Exception
    {
        public AgentConnectionException() : base() { }
        public AgentConnectionException(string message) : base(message) { }
        public AgentConnectionException(string message, Exception innerException) :
            base(message, innerException) { }
    }

    /// <summary>
    /// Manages the local connection to Elsavex Agent Core. Provides a high level wrapper
    /// around AgentlocalConnection.
    /// </summary>
    public class AgentConnectionManager : MessageLogSource
    {
        private App _messageEnv;
        /// <summary>
        /// This field is replaced on every connect attempt and read from the retry thread and the
        /// callers, which is why it is marked volatile.
        /// </summary>
        private volatile AgentLocalConnection<App> _agentConnection;
        private volatile bool _isClosing; // Indicates we're disconnecting from the MoveSafe Agent
        private volatile Task _retryTask; // Task used to periodically retry a failed connection attempt
        private volatile CancellationTokenSource _cancellationTokenSource; // Supports multiple retry tasks, one at a time
        /// <summary>
        /// Disconnect signals this event so that a retry task waiting out its 3-second delay wakes
        /// up at once and notices the cancellation.
        /// </summary>
        private AutoResetEvent _autoEvent = new AutoResetEvent(false); // For periodically interrupting the retry tasks

       
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="messageEnvironment">The application message environment</param>
        /// <param name="log">Message log</param>
        public AgentConnectionManager(App messageEnvironment, IMessageLog log)
            : base(log)
        {
            _messageEnv = messageEnvironment;
        }

        /// <summary>
        /// Indicates whether or not the connection to the local Agent is open
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _agentConnection?.Connected ?? false;
            }
        }

        /// <summary>
        /// Connects to the local Agent
        /// </summary>
        /// <param name="agentId">Agent instance id</param>
        /// <param name="port">WebSocket Port</param>
        /// <param name="keepTrying">True to keep trying to connect in a background thread, false to throw an exception if the connection fails.</param>
        /// <returns>True if the local connection was opened, else false if a serious error occurred that would require a retry.</returns>
        public async Task<bool> Connect(Guid agentId, int port, bool keepTrying)
        {
            try
            {
 
                LogMessage(LogMessageType.Information,
                    $"AgentConnectionManager - Connecting to local Agent...");


                // We're already connected
                if (_agentConnection?.Connected ?? false)
                {
                    return true;
                }

                // Create the Agent connection instance
                _agentConnection = new AgentLocalConnection<App>(_messageEnv, _log);
                // When the connection closes, this handler starts reconnecting unless Disconnect
                // has set _isClosing.
                _agentConnection.ConnectionClosed += _agent_ConnectionClosed;

                // This throws an exception on failure
                await _agentConnection.Connect(agentId, port);

                LogMessage(LogMessageType.SuccessAudit,
                    $"AgentConnectionManager - Connected to local Agent");

                //send login messages
                SendMessage(new UserAgentLoginMessage(Process.GetCurrentProcess().Id, 
                    Assembly.GetExecutingAssembly().Location));
                
                //retrieve feature flags and set domains
                SendMessage(new WSMessage(WSMessageType.ELSAVEX_FEATURE_FLAGS_GET));
                SendMessage(new WSMessage(WSMessageType.ELSAVEX_APP_ID_LIST_GET));

                return true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "AgentConnectionManager::Connect() - " + ex.Message, ex);

                // With keepTrying, a failure returns false and starts the background retry.
                // Without it, the exception goes back to the caller; the retry task calls with
                // false so it can run its own loop.
                if(keepTrying)
                {
                    // We failed to open the local connection. Start a task in the background
                    // that retries if applicable.
                    RetryConnection();
                    return false;
                }

                throw;
            }
        }

        /// <summary>
        /// Disconnects from the local Agent
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // throwOnError is false here, so the logout is best-effort and a dead connection
                // does not stop the cleanup steps below.
                SendMessage(new UserAgentLogoutMessage(), false);

                // Set flag indicating we are being disconnected
                _isClosing = true;

                // Cancel retry tasks
                _cancellationTokenSource?.Cancel();

                // Stop the retry connect task if it exists
                _autoEvent.Set();

                // Give a bit of time for any queued messages to be sent out
                Thread.Sleep(2000);

                _agentConnection?.Disconnect();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "AgentConnectionManager::Disconnect() - " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Event handler invoked when the local Agent connection closes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _agent_ConnectionClosed(object sender, EventArgs e)
        {

            try
            {

                LogMessage(LogMessageType.Warning,
                    $"The local Agent connection has closed");

                // If _isClosing is true, we are already disconnecting
                if (!_isClosing)
                {
                    LogMessage(LogMessageType.Information,
                        $"AgentConnectionManager - Attempting to reconnect to the local Agent...");
                    RetryConnection();
                }

            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    "AgentConnectionManager::_agent_ConnectionClosed - Exception", ex);
            }
        }

        #region Sending WebSocket messages

        /// <summary>
        /// Sends an Agent message to the local Agent synchronously
        /// </summary>
        /// <param name="message">A message to send</param>
        /// <param name="throwOnError">If set to true, SendMessage will throw a 
        /// AgentConnectionException instead of logging an error message</param>
        public void SendMessage(WSMessage message, bool throwOnError = true)
        {
            try
            {
                // When throwOnError is false, the method carries on after the warning and calls
                // the connection anyway. A null or closed connection then throws, and the catch
                // below logs that error instead of rethrowing.
                if (_agentConnection?.Connected != true)
                {
                    string msg = $"Cannot send Agent message {message.MessageType}. " +
                    $"The local Agent is not connected.";

                    LogMessage(LogMessageType.Critical, msg);

                    if (throwOnError)
                    {
                        throw new AgentConnectionException(msg);
                    }
                }
                LogMessage(LogMessageType.Information,
                    $"AgentConnectionManager::SendMessage - " +
                    $"MESSAGE: {message.MessageType} ");

                _agentConnection.SendMessage(message);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    $"AgentConnectionManager::SendMessage -" +
                    $"MESSAGE: {message.MessageType} ERROR: {ex.Message}", ex);

                if (throwOnError)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends an Agent message to the local Agent i with a token, used to connect a
        /// a response received from Agent Core with the request that triggered it.
        /// </summary>
        /// <param name="message">A message to send</param>
        /// <param name="messageToken">The token that identifies the Agent message  being sent</param>
        /// <param name="tokenResponseAction">An Action delegate to invoke when a response message
        /// is received.</param>
        /// <param name="actionOverridesHandlers">If set to true, the specified Action is the only 
        /// handler for the 
        /// Agent response with the corresponding token. If false, additional handlers 
        /// can be registered and all will be called.</param>
        public void SendMessage(WSMessage message, string messageToken,
            Action<WSMessage> tokenResponseAction, bool actionOverridesHandlers = true)
        {
            try
            {
                // Unlike the overload above, this one always throws when the connection is down;
                // there is no option to only log.
                if (_agentConnection?.Connected != true)
                {
                    throw new AgentConnectionException($"SendMessage(WSMessage, string, Action<WSMessage>, bool) - " +
                    $"Cannot send Agent message {message.MessageType}. The local Agent is not connected.");
                }

                _agentConnection.SendMessage(message, messageToken, tokenResponseAction, actionOverridesHandlers);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    $"AgentConnectionManager::SendMessage(WSMessage, string, Action<WSMessage>, bool) -" +
                    $"ERROR: {ex.Message}", ex);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Retries the connection to the local Agent periodically
        /// 
        /// </summary>
        /// <remarks>Normally, the ACM can just close out the old SignalR connection 
        /// object and create a new one. Due to deficiencies in Core 3.1 
        /// (see link below), it's not able to do that: once the WebSocket 
        /// connection is closed, the SignalR connection object is dead. This routine 
        /// implements a working solution. If and when the corresponding bug is 
        /// fixed, the underlying SignalR connection object should be left 
        /// intact when the underlying WebSocket closes. This routine could then 
        /// simply set its internal socket object to null and let the normal 
        /// reconnection process take care of the rest.
        /// This link describes the problem in detail.
        /// https://github.com/aspnet/SignalR/issues/2804
        /// </remarks>
        private void RetryConnection()
        {
            try
            {
                // The lock makes the check of the task and the start of a new one happen together,
                // so the close handler and a failed Connect cannot start two retry loops at once.
                lock (this)
                {
                    // The existing retry task is active so do nothing
                    if (_retryTask?.IsCompleted == false)
                    {
                        return;
                    }

                    // Cancel any existing retry task and start a new one
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource = new CancellationTokenSource();
                    _retryTask = GetConnectionRetryTask(_cancellationTokenSource.Token);
                    _retryTask.Start();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    "AgentConnectionManager::RetryConnection() failed", ex);
            }
        }

        /// <summary>
        /// Returns a connection retry task
        /// </summary>
        /// <param name="cancellationToken">For cancelling the task</param>
        /// <returns>The long running retry task</returns>
        private Task GetConnectionRetryTask(CancellationToken cancellationToken)
        {
            return new Task(() =>
            {
                try
                {
                    LogMessage(LogMessageType.Information,
                        "AgentConnectionManager - Connect to Agent retry task is running...");

                    // The loop stops when a reconnect succeeds or Disconnect cancels it. Connect
                    // replaces _agentConnection on every attempt, so each pass checks the newest
                    // connection.
                    while (!_agentConnection.Connected && !cancellationToken.IsCancellationRequested)
                    {
                        // Wait 3 seconds before retrying
                        int secondsBeforeRetry = 3;

                        LogMessage(LogMessageType.Information,
                            $"AgentConnectionManager - Will retry connection in {secondsBeforeRetry} seconds");
                        
                        // The event is signalled by Disconnect, so this wait can end before the 3
                        // seconds are up; the cancellation check right after decides whether to
                        // try again.
                        _autoEvent.WaitOne(TimeSpan.FromSeconds(secondsBeforeRetry));

                        // Exit without further retry if cancelled while waiting
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // Retry is triggered in background thread to avoid blocking
                        try
                        {
                            // The retry reads the instance ID and secure port from
                            // UserAgentRegState rather than reusing the values from the first
                            // Connect call. A null instance ID throws here and is caught, and the
                            // loop keeps going.
                            UserAgentRegState regState = new UserAgentRegState();
                            
                            // Calling .Wait() blocks this worker thread, not the caller, until the
                            // attempt ends. keepTrying is false so a failure throws back into this
                            // loop instead of starting another retry task.
                            this.Connect
                                (
                                    regState.AgentInstanceId.Value,
                                    regState.AgentSecurePort,
                                    false
                                ).Wait();
                        }
                        catch (Exception ex)
                        {
                            // Connect logs a message for exceptions
                            LogMessage(LogMessageType.Error,
                                $"AgentConnectionManager - Retry task failed to connect.", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.Error,
                        "AgentConnectionManager - Exception caught in connection retry task.", ex);
                }

                string msg = cancellationToken.IsCancellationRequested ?
                "AgentConnectionManager - retry task has been cancelled." :
                "AgentConnectionManager - retry task is exiting.";

                // NOTE: we are deliberately trying not to use the word "success" here!
                LogMessage(LogMessageType.Information, msg);

                return;
            });
        }
    }
}
