/*
 * Manages the per-user UserAgent process from the agent side: it builds a command line, launches
 * the executable (in the current user's context when running as System), arms an exit monitor
 * whose handler relaunches it after an unexpected exit, and shuts down or kills running copies.
 * UserAgents report in over the WebSocket listener given to SetMessageListener. A logon adds their
 * connection context to a shared collection, and a logout message or socket disconnect removes it.
 * Outbound requests, such as browser, splash, popup, forwarded log lines, DNS notices and
 * shutdown, all fan out through SendMessageAsync to the contexts in that collection. The listener
 * must be set before any logon can arrive.
 */
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Helpers;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Processes;
using Torvabex.Client.Common.SystemLayer;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.MessageLib.WS;
using Agent.AppEvents;
using Agent.AppEvents.EventData;
using Agent.AppSettings;
using Agent.Controllers;
using Agent.Logging;
using Agent.Services;
using Agent.State;
using Agent.State.Registry;
using Agent.WebMessaging.Messages;
using Agent.WebMessaging.Messages.MessagePayloads;
using Elsavex.Client.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Agent.UserAgent
{
    /// <summary>
    /// Acts as a message log source and also as a log observer, so log output from other sources
    /// can be relayed to connected UserAgents as console messages.
    /// </summary>
    public class UserAgentProxy : MessageLogSource, ILogObserver
    {
        private IAppEventDistributor _events;
        private AgentStateManager _state;
        private KnownEntitiesManager _knownEntities;
        private AppController _appController;
        /// <summary>
        /// Contexts of UserAgents that have sent a logon message. OnUserAgentLogon adds them and
        /// LogoutUserAgent removes them, while SendMessageAsync and IsUserAgent read them.
        /// </summary>
        private SynchronizedCollection<WSConnectionContext> _userAgentContexts = new SynchronizedCollection<WSConnectionContext>();
        private ProcessExitMonitor? _exitMonitor;
        /// <summary>
        /// The current listener, kept so SetMessageListener can detach the handlers from it before
        /// switching to another.
        /// </summary>
        private WSMessageListener? _listener;

        public UserAgentProxy(AppController appController,
            AgentStateManager state,
            KnownEntitiesManager knownEntities,
            IAppEventDistributor events,
            IMessageLog log) : base(log)
        {
            _appController = appController;
            _events = events;
            _state = state;
            _knownEntities = knownEntities;

            // Only a log that distributes to observers can feed OnLogMessage; with any other log,
            // console forwarding to UserAgents never happens.
            if (_log is ILogDistributor logDistributor)
            {
                logDistributor.AddLogObserver(this);
            }

            // The monitor watches the same executable path that StartUserAgent launches, but it
            // only begins watching once StartUserAgent calls Monitor.
            _exitMonitor = new ProcessExitMonitor(UserAgentFqPath, _log);
            _exitMonitor.ProcessMonitorException += _exitMonitor_ProcessMonitorException;
            _exitMonitor.ProcessExited += _exitMonitor_ProcessExited;
        }

        private void MessageSubscribe(WSMessageListener listener)
        {
            // Locks on this instance, the same lock SetMessageListener holds when it calls here;
            // the lock is re-entrant, so the nested call does not block.
            lock (this)
            {
                listener.MessageHandlers.MessageSubscribe(WSMessageType.USER_AGENT_LOGON, OnUserAgentLogon);
                listener.MessageHandlers.MessageSubscribe(WSMessageType.USER_AGENT_LOGOUT, OnUserAgentLogout);
                listener.MessageHandlers.MessageSubscribe(WSMessageType.USER_AGENT_EXITING, OnUserAgentExiting);
                listener.MessageHandlers.MessageSubscribe(WSMessageType.DNSSERVICE_DNS_CHANGED_EXTERNALLY, OnDnsChangedExternally);
                listener.OnSocketDisconnect += Listener_OnSocketDisconnect;
            }
        }

        private void MessageUnsubscribe(WSMessageListener? listener)
        {
            // Accepts a null listener, as on the first SetMessageListener call, and then does
            // nothing.
            listener?.MessageHandlers?.MessageUnsubscribe(WSMessageType.USER_AGENT_LOGON, OnUserAgentLogon);
            listener?.MessageHandlers?.MessageUnsubscribe(WSMessageType.USER_AGENT_LOGOUT, OnUserAgentLogout);
            listener?.MessageHandlers?.MessageUnsubscribe(WSMessageType.USER_AGENT_EXITING, OnUserAgentExiting);
            listener?.MessageHandlers?.MessageUnsubscribe(WSMessageType.DNSSERVICE_DNS_CHANGED_EXTERNALLY, OnDnsChangedExternally);
            if (listener != null)
            {
                listener.OnSocketDisconnect -= Listener_OnSocketDisconnect;
            }
        }

        public void SetMessageListener(WSMessageListener listener)
        {
            LogMessage(LogMessageType.Info, $"UserAgentProxy - Setting the WS message listener");
            lock (this)
            {
                // Detaching from the old listener before attaching to the new one keeps a message
                // from being handled by both while both are live.
                MessageUnsubscribe(_listener);
                MessageSubscribe(listener);
                _listener = listener;
            }
        }

        public async Task Shutdown(bool killAgents = true)
        {
            try
            {
                LogMessage(LogMessageType.Info, $"UserAgentProxy::Shutdown()");
                // The monitor is stopped before the UserAgent is told to shut down, since its
                // ProcessExited handler would otherwise treat the resulting exit as unexpected and
                // relaunch it.
                _exitMonitor?.Stop();
                LogMessage(LogMessageType.Info, $"UserAgentProxy::Shutdown() - Sending USER_AGENT_SHUTDOWN...");
                // Sent with throwOnError false, so a failed send to one UserAgent still lets the
                // remaining ones be told and the kill step run.
                await SendMessageAsync(new WSMessage(WSMessageType.USER_AGENT_SHUTDOWN), false);
                if (killAgents)
                {
                    KillUserAgents();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserAgentProxy::Shutdown() - Exception caught", ex);
            }
        }

        public void CheckStartUpSession(uint sessionId, string sessionChangeReason)
        {
            try
            {
                LogMessage(LogMessageType.Diagnostic, "UserAgentProxy is checking the startup session...");
                // Only logon and remote-connect reasons start a UserAgent, compared
                // case-insensitively; for example, "SessionLogon" proceeds while "SessionUnlock"
                // returns here. A null reason throws and is logged by the catch below.
                if (sessionChangeReason.ToLower() != "sessionlogon" && sessionChangeReason.ToLower() != "remoteconnect" )
                {
                    LogMessage(LogMessageType.Diagnostic, $"UserAgentProxy::CheckStartUpSession() - Session start reason is '{sessionChangeReason}'. No UserAGent action required.");
                    return;
                }

                // Whether it is running is judged by process name together with the current
                // directory.
                if (ProcessExitMonitor.IsRunning(ElsavexAppNames.UserAgent.Name, Environment.CurrentDirectory))
                {
                    LogMessage(LogMessageType.Diagnostic, $"UserAgentProxy::CheckStartUpSession() - The UserAgent is already running and will not be started.");
                    return;
                }

                var installedUserName = ProcessExtension.GetUsernameForSession(sessionId);
                // The session's user must match the user recorded at install time, ignoring case;
                // sessions of other users get no UserAgent.
                if (installedUserName.ToLower() != ElsavexAgentRegState.UserAgentInstall.ToLower())
                {
                    LogMessage(LogMessageType.Diagnostic, $"UserAgentProxy::CheckStartUpSession() - " +
                        $"The user '{installedUserName}' with sessionID {sessionId} does not match the currently installed user " +
                        $"{ElsavexAgentRegState.UserAgentInstall}. The UserAgent will not be started.");
                    return;
                }

                // Runs on the thread pool without awaiting, so the session-change caller returns
                // at once; SetupAndStartUserAgent catches and logs its own exceptions.
                Task.Run( () => { 
                    return SetupAndStartUserAgent(); 
                });
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserAgentProxy::CheckStartUpSession() - Exception caught", ex);
            }
        }

        public async Task<bool> StartUserAgent(string commandline, bool forceRestart)
        {
            try
            {
                LogMessage(LogMessageType.Info, $"UserAgentProxy::StartUserAgent - Starting user agent ");
                // A forced restart sends the shutdown message and kills every running UserAgent
                // process before launching a new one.
                if (forceRestart)
                {
                    LogMessage(LogMessageType.Info, $"UserAgentProxy::StartUserAgent - Shutting down existing UserAgent(s)");
                    await Shutdown(true);
                }

                var path = Path.Combine(Environment.CurrentDirectory, ElsavexAppNames.UserAgent.ExeName);
                var wasStarted = false;
                // When running as System, the process is started in the current user's context
                // through ProcessExtension, and a null result means that launch failed; otherwise
                // a plain Process.Start is used.
                if (WindowsSession.IsSystemUser())
                {
                    LogMessage(LogMessageType.Info, $"UserAgentProxy - User is 'System'. Starting UserAgent as current user. " +
                        $"Path:'{path}' Commandline: '{commandline}'.");
                    var processInfo = ProcessExtension.StartProcessAsCurrentUser(commandline: commandline, appPath: path);
                    
                    if (processInfo == null)
                    {
                        LogMessage(LogMessageType.Warning, $"UserAgentProxy - Could not start UserAgent. " +
                            $"ATTEMPTED: {path} with commandline '{commandline}'." );
                    }
                    wasStarted = processInfo != null;
                }
                else
                {
                    LogMessage(LogMessageType.Info, $"UserAgentProxy - Not a system user. Starting UserAgent with Process.Start " +
                         $"Path:'{path}' Commandline: '{commandline}'.");
                    wasStarted = Process.Start(path, commandline) != null;
                }

                LogMessage(LogMessageType.Info, $"UserAgentProxy - Starting the UserAgent exit monitor");
                // The exit monitor is armed after every launch attempt, including a failed one, so
                // an exit reaches _exitMonitor_ProcessExited.
                _exitMonitor.Monitor(3000);

                return wasStarted;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserAgentProxy::StartUserAgent() - Exception caught", ex);
            }
            // Reached only after an exception, which is logged rather than rethrown.
            return false;
        }

        public async Task SetupAndStartUserAgent()
        {
            try
            {
                LogMessage(LogMessageType.Info, $"UserAgentProxy - Setting up the UserAgent...");

                //Setting up the UserAgent command line
                var sb = new StringBuilder();
                // Each argument begins with a space; for example, a debug first run gives "
                // -agentId=<id> -port=<port> -showConsole -install", plus -sentryEnv when that
                // registry value is set.
                sb.Append($" -agentId={ElsavexAgentRegState.InstanceId}");
                // The UserAgent is handed the encrypted WebSocket port of this agent's listener.
                sb.Append($" -port={_appController.CommController.WSListenerInfo.WsEncryptedPort}");

                if (App.IsDebug || _appController.CommandLine.ContainsKey("showConsole"))
                    sb.Append(" -showConsole");

                if (this._state.IsFirstRun || _appController.CommandLine.ContainsKey("install"))
                    sb.Append(" -install");

                if (!String.IsNullOrEmpty(ElsavexAgentRegState.SentryEnv))
                    sb.Append($" -sentryEnv={ElsavexAgentRegState.SentryEnv}");

                // forceRestart is true, so any UserAgents already running are shut down and killed
                // first; the returned success flag is not used here.
                await StartUserAgent(sb.ToString(), true);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "UserAgentProxy::SetupAndStartUserAgent() - Exception caught!", ex);
            }
        }

        public void OnLogMessage(ILogDistributor caller, object? sender, LogMessageType messageLogType, string message, Exception? exception = null)
        {
            try
            {
                // Messages logged by this proxy are not relayed, since SendMessageAsync logs too
                // and relaying those could trigger sends about sends.
                if (sender == this)
                {
                    return;
                }
                // With no UserAgent logged on there is nobody to relay to, so no task is started.
                if (_userAgentContexts.Count < 1)
                {
                    return;
                }

                // Relayed on a background task without awaiting and with throwOnError false, so
                // logging never waits on a send; the empty catch keeps any error out of the
                // logger.
                Task.Run(async () => {
                    await SendMessageAsync(new UserAgentConsoleMessage(new FileLogMsg()
                    {
                        MessageLevel = messageLogType,
                        Message = message,
                        Exception = exception
                    }), false);
                    });
            }
            catch { }
        }

        public void KillUserAgents()
        {
            LogMessage(LogMessageType.Info, $"UserAgentProxy::KillUserAgents()");
            // Matches every process with this name, not just the ones this proxy started.
            var processes = Process.GetProcessesByName("Elsavex.UserAgent");

            foreach (var p in processes)
            {
                try
                {
                    LogMessage(LogMessageType.Info, $"UserAgentProxy - Existing UserAgent found (procId={p.Id}). Attempting to stop...");
                    if (!p.HasExited)
                    {
                        // Each process gets up to three seconds to exit on its own, for example
                        // after USER_AGENT_SHUTDOWN, before it is killed; an error for one process
                        // is logged and the loop moves on.
                        p.WaitForExit(TimeSpan.FromSeconds(3));
                        if (!p.HasExited)
                        {
                            p.Kill();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.Warning, $"UserAgentProxy::KillUserAgents()", ex);
                }
            }
            LogMessage(LogMessageType.Info, $"UserAgentProxy - Existing UserAgents have been killed.");
        }

        public async Task SendMessageAsync(WSMessage message, bool throwOnError = true)
        {
            // The collection is copied to a list, so logons and logouts on other threads cannot
            // change it while the sends are in progress.
            var ctxts = _userAgentContexts?.ToList();

            if (ctxts == null || ctxts.Count < 1)
            {
                LogMessage(LogMessageType.Diagnostic, $"UserAgentProxy::SendMessageAsync() - No UserAgent contexts available to send message " +
                    $"{message.MessageType}. Returning...");
                return;
            }

            foreach (var context in ctxts)
            {
                try
                {
                    // Contexts whose socket is missing or disconnected are skipped without an
                    // error.
                    if (context.Socket?.IsConnected ?? false)
                    {
                        await context.SendMessageAsync(message);
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.Error, $"UserAgentProxy::SendMessageAsync() - Exception caught sending message " +
                        $"{message.MessageType}", ex);
                    // With throwOnError true, the first failure is rethrown and later contexts
                    // receive nothing; with false, it is logged and sending continues.
                    if (throwOnError)
                    {
                        throw;
                    }
                }
            }
        }

        public async Task ShowBrowser(string url, string namedLocation,  string launchReason,
            bool addCommonQueryStrings = true, Dictionary<string, string>? queryArgs = null, Browsers preferredBrowser = Browsers.Unknown)
        {
            bool isAllowedURL = true;
            // A dictionary supplied by the caller is used as is, so the common query args added
            // below also end up in the caller's dictionary.
            queryArgs = queryArgs ?? new Dictionary<string, string>();
            OpenBrowserResultCode resultCode = OpenBrowserResultCode.Failed;
            try
            {
                //verify the request includes a URL or Named Location
                if (!string.IsNullOrEmpty(namedLocation))
                {
                    url = _knownEntities.GetKnownEntity(namedLocation);
                    if(string.IsNullOrEmpty(url))
                    {
                        var error = $"UserAgentProxy::ShowBrowser() - {namedLocation} is not a valid named location";
                        LogMessage(LogMessageType.Warning, $"{error}");
                        throw new Exception($"{error}");
                    }
                }
                else if (!string.IsNullOrEmpty(url))
                {
                    //Verify the url is valid
                    if(!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var _))
                    {
                        var error = $"UserAgentProxy::ShowBrowser() - {url} is not a valid Url";
                        LogMessage(LogMessageType.Warning, $"{error}");
                        isAllowedURL = false;
                        throw new Exception($"{error}");

                    }
                    //verify the url is allowed
                    if(!_knownEntities.IsAllowedURL(url))
                    {
                        // isAllowedURL is set to false only for a bad or disallowed raw url; other
                        // failures leave it true in the launch event.
                        isAllowedURL = false;
                        throw new Exception($"UserAgentProxy::ShowBrowser() - The url '{url}' is not allowed.");
                    }
                }
                else
                {
                    string error = $"UserAgentProxy::ShowBrowser() - No url or Named Location have been provided.";
                    LogMessage(LogMessageType.Warning, $"{error}");
                    throw new Exception($"{error}");
                }

                //Add the common query strings to the browser url query args.
                if (addCommonQueryStrings)
                {
                    // Common args overwrite caller entries with the same key; for example, a
                    // caller value of "0" for key "a" becomes the state's value "1".
                    _state.GetCommonQueryArgs().ToList().ForEach(q =>
                    {
                        queryArgs[ q.Key ] = q.Value;
                    });
                }

                //Send the WSMessage to the UserAgent and request it show the web page...
                var browserMsgPayload = new BrowserMessagePayload()
                {
                    Url = url,
                    QueryArgs = queryArgs,
                    PreferredBrowser = $"{preferredBrowser}"
                };
                // Sent with throwOnError true, so a send failure lands in the catch and the event
                // reports Exception; with no UserAgent connected, the send just returns and the
                // result is still Success.
                await SendMessageAsync(new WSPayloadMessage<BrowserMessagePayload>(WSMessageType.USER_AGENT_SHOW_BROWSER, 
                    browserMsgPayload));
                resultCode = OpenBrowserResultCode.Success;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserAgentProxy::ShowBrowser() failed", ex);
                resultCode = OpenBrowserResultCode.Exception;
            }
            finally
            {
                // The launch event fires on every outcome; Url holds the resolved value when a
                // named location was given, even if that resolution returned nothing.
                _events.FireEvent(this, AppEventType.BrowserLaunched, new BrowserLaunchedEventData()
                {
                    IsAllowedURL = isAllowedURL,
                    OpenBrowserResultCode = resultCode,
                    PreferredBrowser = preferredBrowser,
                    Url = url,
                    NamedLocation = namedLocation,
                    LaunchReason = launchReason,
                });
            }
        }

        public async Task ShowSplash()
        {
            try
            {
                // The null-conditional chain makes the payload null when the controller or its
                // settings are absent, and the message is still sent.
                await SendMessageAsync(new WSPayloadMessage<UserWindowSettings>(WSMessageType.USER_AGENT_SHOW_SPLASH, 
                    _appController?.AppSettings?.GetAgentSetting<UserWindowSettings>("splashWindowSettings", null)));
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "UserAgentProxy::ShowSplash() - Exception caught", ex);
            }
        }

        public async Task ShowExPopUp(ExPopShowPayload payload)
        {
            try
            {
                // Send errors propagate into the catch and are only logged.
                await SendMessageAsync(new WSPayloadMessage<ExPopShowPayload>(WSMessageType.USER_AGENT_EXPOPUP_SHOW, payload));
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserAgentProxy::ShowExPopUp() - Exception caught", ex);
            }
        }


        internal bool IsUserAgent(WSConnectionContext context)
        {
            try
            {
                if (_userAgentContexts == null)
                {
                    return false;
                }
                // Matches by socket reference rather than by context object, so any context that
                // wraps a logged-on UserAgent's socket counts.
                var ret = _userAgentContexts.FirstOrDefault(item => item.Socket == context.Socket);
                return ret != null ? true : false;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "UserAgentProxy::IsUserAgent() - Exception caught", ex);
            }
            return false;
        }

        #region Handlers to User Agent messages

        /// <summary>
        /// Called when the UserAgent has logged into the Agent
        /// </summary>
        private MessageCallbackResult OnUserAgentLogon(WSMessage message, object context)
        {
            try
            {
                // A missing payload is turned into an error response by HandleError instead of
                // registering the connection.
                var obj = message.GetPayload<UserAgentLoginMessagePayload>();
                if (obj == null)
                {
                    throw new Exception("OnUserAgentLogon - payload is null");
                }

                if (context is WSConnectionContext webContext)
                {
                    webContext?.Socket.SetDebugName("Elsavex.UserAgent");
                    // A repeat logon on the same socket adds a second entry, and LogoutUserAgent
                    // removes one entry per call.
                    _userAgentContexts.Add(context as WSConnectionContext);
                    LogMessage(LogMessageType.Success, "UserAgentProxy - UserAgent has logged in. " + obj.ToJson());
                    _events.FireEvent(this, AppEventType.UserAgentLoggedOn);
                } 
                else
                {
                    LogMessage(LogMessageType.Diagnostic, $"UserAgentProxy - Unexpected context TYPE in OnAgentLogon.");
                }
                // Returns a default result both on success and when the context is not a WebSocket
                // context.
                return new MessageCallbackResult();

            }
            catch (Exception ex)
            {
                return HandleError($"UserAgentProxy::OnUserAgentLogon()", ex, message);
            }
        }

        /// <summary>
        /// Called when the UserAgent logs out of the Elsavex Agent
        /// </summary>
        private MessageCallbackResult OnUserAgentLogout(WSMessage message, object context)
        {
            try
            {
                // A context that is not a WSConnectionContext becomes null here, and
                // LogoutUserAgent then just logs and returns.
                LogoutUserAgent(context as WSConnectionContext);
                return new MessageCallbackResult();

            }
            catch (Exception ex)
            {
                return HandleError($"UserAgentProxy::OnUserAgentLogon()", ex, message);
            }
        }

        /// <summary>
        /// Called when the UserAgent is exiting....
        /// </summary>
        private MessageCallbackResult OnUserAgentExiting(WSMessage message, object context)
        {
            try
            {
                // Stopping the monitor keeps this announced exit from being treated as unexpected
                // and restarted.
                _exitMonitor.Stop();
                LogMessage(LogMessageType.Info, "UserAgentProxy - The UserAgent has signaled it is exiting.");
                return new MessageCallbackResult();

            }
            catch (Exception ex)
            {
                return HandleError($"UserAgentProxy::OnUserAgentExiting()", ex, message);
            }
        }
   
        /// <summary>
        /// Called when the user has changed the DNS outside of Elsavex...
        /// </summary>
        private MessageCallbackResult OnDnsChangedExternally(WSMessage message, object context)
        {
            try
            {
                LogMessage(LogMessageType.Info, "UserAgentProxy - The DNS changed externally.");
                // The same message is forwarded to every UserAgent on a background task, and the
                // handler returns before the sends finish.
                Task.Run(async () => {
                    //Notify the UserAgent about the DNS change
                    await SendMessageAsync(message);
                });

                return new MessageCallbackResult();
            }
            catch (Exception ex)
            {
                return HandleError($"UserAgentProxy::OnDnsChangedExternally()", ex, message);
            }
        }
        #endregion
        void _exitMonitor_ProcessExited(object? sender, ProcessExitedEventArgs e)
        {
            try
            {
                LogMessage(LogMessageType.Warning, $"UserAgentProxy - The UserAgent has exited unexpectedly, restarting...");
                //only try to restart if still running..
                if(AgentStateManager.IsRunningState)
                    SetupAndStartUserAgent();
            }
            catch(Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserAgentProxy::_exitMonitor_ProcessExited()", ex);
            }
        }

        void _exitMonitor_ProcessMonitorException(object? sender, ProcessExceptionArgs e)
        {
        }
        
        private void Listener_OnSocketDisconnect(object? sender, WebSocketConnectArgs e)
        {
            //if the user agent is disconnecting, unregister it
            if (IsUserAgent(e.ConnectionContext))
                LogoutUserAgent(e.ConnectionContext); 
        }

        private void LogoutUserAgent(WSConnectionContext? context)
        {
            if (context == null)
            {
                LogMessage(LogMessageType.Diagnostic, $"UserAgentProxy::LogoutUserAgent() - the context is null. Returning...");
                return;
            }

            bool wasLoggedIn = false;
            // The lookup and removal share the lock with listener changes, and the disconnect
            // event fires only when an entry was found, so a repeated logout or disconnect does
            // not fire it again.
            lock (this)
            {
                var found = _userAgentContexts.FirstOrDefault(item => item.Socket == context.Socket);
                if (found != null)
                {
                    wasLoggedIn = _userAgentContexts.Remove(found);
                    _events?.FireEvent(this, AppEventType.UserAgentDisconnected);
                }
            }
            if (wasLoggedIn)
            {
                LogMessage(LogMessageType.Info, "UserAgentProxy::LogoutUserAgent() - UserAgent has disconnected.");
            }
        }


        private MessageCallbackResult HandleError(string error, Exception? ex, WSMessage message)
        {
            if (ex != null)
            {
                // The exception text is appended with no separator; for example, "X" with "boom"
                // gives "XException was: boom".
                error = $"{error}" + $"Exception was: {ex.Message}";
            }
            // The level is Warning without an exception and Error with one.
            var logMessageType = ex == null ?  LogMessageType.Warning : LogMessageType.Error;
            LogMessage(logMessageType, $"UserAgentProxy::HandleError() called for message type {message.MessageType}!. " +
                                                               $"Error message: {error}", ex);
            // The error goes back to the sender as an Unknown-type error message, and the result
            // is marked Handled.
            var responseMsg = new WSWebSocketErrorMessage(WSErrorType.Unknown, error, message);
            return new MessageCallbackResult(MessageCallbackResult.MessageResultType.Handled, responseMsg);
        }


        internal static void Uninstall(string uninstallUrl, Dictionary<string, string> queryArgs)
        {
            string path = Path.Combine(Environment.CurrentDirectory, ElsavexAppNames.UserAgent.ExeName);
            string commandLine = "-uninstall";
            // Without an uninstall url, the UserAgent is started with only -uninstall.
            if (!string.IsNullOrEmpty(uninstallUrl))
            {
                uninstallUrl = AddQueryArgs(uninstallUrl, queryArgs);
                // Embedded double quotes become %22, so the quoted -url argument cannot be ended
                // early on the command line.
                commandLine += $" -url=\"{uninstallUrl.Replace("\"", "%22")}\"";
            }
            // Waits at most two seconds for the uninstall run; its exit status is not checked, and
            // a longer run keeps going on its own.
            Process.Start(path, commandLine).WaitForExit(TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// This is the same path that the exit monitor watches and that StartUserAgent launches.
        /// </summary>
        public static string UserAgentFqPath => Path.Combine(Environment.CurrentDirectory, ElsavexAppNames.UserAgent.ExeName);

        public static string AddQueryArgs(string url, Dictionary<string, string> queryArgs)
        {

            //Verify the url is valid
            if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var _))
            {
                throw new UriFormatException("Unable to parse url: " + url);
            }

            var finalUrl = url;
            // A null or empty dictionary returns the url unchanged; otherwise args are added one
            // by one in the dictionary's enumeration order.
            if (queryArgs != null && queryArgs.Count > 0)
            {
                foreach (var item in queryArgs)
                {
                    finalUrl = HttpUtility.AddArgumentToURL(finalUrl, item.Key, item.Value);
                }
            }
            return finalUrl;
        }
    }
}
