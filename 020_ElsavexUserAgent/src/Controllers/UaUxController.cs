using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;


using Torvabex.Client.Common;
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.DHQ.IOUtility;
using Torvabex.Client.Common.Logging;
using Agent.WebMessaging.Messages;
using Elsavex.UserAgent.AgentLocal;
using Elsavex.UserAgent.Extensions;
using Elsavex.UserAgent.Windows;

using Agent.WebMessaging.Messages.MessagePayloads;
using Agent.Services;
using Agent.UserAgent;

using LanraVik.One.MessageLib.Messaging;
using Agent.ServiceCommands.Commands;
using Agent.AppEvents.EventData;

namespace Elsavex.UserAgent.Controllers
{
    /// <summary>
    /// Bridges the tray icon and the pop-up windows to the local Agent connection: UI actions
    /// become Agent messages, and Agent requests become windows. _trayIcon stays null until
    /// InitTrayIcon runs, so calls that use it without "?." throw until then and are caught and
    /// logged.
    /// </summary>
    public class UaUxController : MessageLogSource
    {
        private TrayIcon _trayIcon;
        private CommandLineArgs _commandLine;
        private AgentConnectionManager _agent;
        private Torvabex.Client.Common.Logging.IMessageLog _log;
        private App _userAgentApp;

        public SplashWindow SplashWindow { get; set; }
        public ExPopUpWindow ExPopUpWindow { get; set; }

        public UaUxController(App environment, CommandLineArgs commandLine,
            IMessageLog log) : base(log)
        {
            _commandLine = commandLine;
            // The connection manager is created here, but nothing connects until ProcessAppStart
            // awaits Connect.
            _agent = new AgentConnectionManager(environment, log);
            _log = log;
            _userAgentApp = environment;
        }

        #region UI Events

        /// <summary>
        /// Changes the icon Tooltip
        /// </summary>
        /// <param name="text">The text for the icon Tooltip</param>
        internal void SetToolTip(string text)
        {
            _trayIcon?.SetText(text);
        }

        internal void SetDnsSwitchedExternally(bool changedExternally)
        {
            try
            {
                // Before InitTrayIcon has run, _trayIcon is null and this throws; the catch logs
                // the error and the call has no effect.
                _trayIcon.SetDnsSwitchedExternally(changedExternally);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    "UaUxController::SetDnsSwitchedExternally - Exception caught", ex);
            }
        }

#endregion // UI events

        /// <summary>
        /// Connect is passed keepTrying = true, so a failed first attempt returns false and starts
        /// background retries instead of throwing. The tray icon is still created either way, so
        /// the menu is there while the Agent is unreachable.
        /// </summary>
        public async Task ProcessAppStart()
        {
            try
            {
                LogMessage(LogMessageType.Information,
                    "UaUxController is starting up...");

                //connect to Agent
                await _agent.Connect(App.AgentInstanceId, App.AgentPort, true);

                // Initialize the tray icon
                InitTrayIcon();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    "UaUxController::ProcessAppStart() - Exception caught", ex);
            }
        }

        public void ProcessAppExit()
        {
            try
            {
                // Tell UserAgent that the application is exiting.
                _agent.SendMessage(new WSMessage(WSMessageType.USER_AGENT_EXITING));

                // Close down the connection (does not stop WebSocketLib)
                _agent?.Disconnect();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    $"UaUxController::ProcessAppExit() - Exception caught", ex);
            }
        }

        #region TrayIcon

        /// <summary>
        /// Makes the Pause menu item available
        /// </summary>
        public void MakePauseAvailable()
        {
            _trayIcon?.MakePauseAvailable();
        }

        /// <summary>
        /// Makes the Resume menu item available
        /// </summary>
        public void MakeResumeAvailable()
        {
            _trayIcon?.MakeResumeAvailable();
        }


        /// <summary>
        /// Initializes the notification area icon
        /// </summary>
        public void InitTrayIcon()
        {
            try
            {
                LogMessage(LogMessageType.Information, "Initializing tray icon...");

                // Calling this again builds a second TrayIcon and drops the first one without
                // unsubscribing its handlers.
                _trayIcon = new TrayIcon();
                _trayIcon.ShowUI += _trayIcon_ShowUI;
                _trayIcon.ExitApplication += _trayIcon_ExitApplication;
                _trayIcon.PauseApplication += _trayIcon_PauseApplication;
                _trayIcon.ResumeApplication += _trayIcon_ResumeApplication;

                ProductInfo productInfo = new ProductInfo();
                productInfo.AppName = "Elsavex.Agent";

                _trayIcon.Initialize(productInfo, _log);
                // The menu starts with Pause offered, which matches the "On" tooltip set below.
                _trayIcon.MakePauseAvailable();
                SetToolTip("Elsavex Safe - On");
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    $"App::InitTrayIcon() - Unexpected Exception.", ex);
            }
        }


#endregion
        //splash window
        public void InitSplash(UserWindowSettings payload)
        {
            try
            {
                // A null payload clears SplashWindow, so the caller's SplashWindow?.ShowSplash()
                // shows nothing.
                if (payload == null)
                {
                    SplashWindow = null;
                    return;
                }

                //dealing with ui threads
                App.Current.Dispatcher.Invoke(() =>
                {
                SplashWindow = new SplashWindow(payload, this, _log);
                SplashWindow.ShowInTaskbar = false;
                // payload cannot be null at this point, so the "?? 30" fallback only applies when
                // Timeout itself is null (a nullable value), for example 30 seconds.
                SplashWindow.Timeout = TimeSpan.FromSeconds(payload?.Timeout ?? 30);
                SplashWindow.Height = payload.Height;
                SplashWindow.Width = payload.Width;
                });   
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "UaUxController::InitSplash - Exception caught", ex);
            }
        }

        //popup window
        public void InitExPopUp(ExPopShowPayload payload)
        {
            try
            {
                if (payload == null)
                {
                    ExPopUpWindow = null;
                    return;
                }

                string html;
                // The HTML is decompressed off the UI thread, before the dispatcher call. A
                // failure here is caught, the old pop-up stays as it was, and no new one is
                // created.
                if (payload.Contents?.IsCompresssed == true)
                {
                    html = payload.Contents.Contents.DecompressDeflate();
                }
                else
                {
                    html = payload.Contents?.Contents;
                }
                
                //dealing with ui threads
                App.Current.Dispatcher.Invoke(() =>
                {
                    // Any pop-up that is still open is closed first, so only one pop-up is ever
                    // shown at a time.
                    if (ExPopUpWindow?.IsDisposed == false)
                    {
                        ExPopUpWindow.ClosePopUp();
                    }

                    ExPopUpWindow = new ExPopUpWindow(html, payload, this, _log);
                    
                    // Set height (default 300 if not specified or invalid)
                    var heightStr = payload.IterableData?.CustomPayload
                        ?.ToString()?.GetProperty("Height") ?? "300";
                    ExPopUpWindow.Height = Convert.ToDouble(heightStr== "" ? "300" : heightStr);
                    
                    // Set width (default 600 if not specified or invalid)
                    var widthStr = payload.IterableData?.CustomPayload
                        ?.ToString()?.GetProperty("Width") ?? "600";
                    ExPopUpWindow.Width = Convert.ToDouble(widthStr == "" ? "600" : widthStr);

                    // if timeout not specified, defaults to 30 seconds
                    var timeoutStr = payload.IterableData?.CustomPayload
                        ?.ToString()?.GetProperty("Timeout") ?? "30";
                    string input = timeoutStr;

                    // if timeout is empty, set to null (infinite)
                    if (input == "")
                    {
                        ExPopUpWindow.Timeout = null;
                    }
                    else{
                        ExPopUpWindow.Timeout = TimeSpan.FromSeconds(Convert.ToDouble(input));
                    }
                });
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "UaUxController::InitExPopUp - Exception caught", ex);
            }
        }

        //license validation
        public void LicenseValidation(bool isLicensed)
        {
            try
            {
                _trayIcon.SetLicensed(isLicensed);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "UaUxController::LicenseValidation - Exception caught", ex);
            }
        }

        //scan state
        public void ScanState(bool isScanning)
        {
            try
            {
                _trayIcon.SetScanningState(isScanning);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "UaUxController::ScanState - Exception caught", ex);
            }
        }

        //connection validation
        public void ConnectionValidation(bool isConnected)
        {
            try
            {
                _trayIcon.SetConnected(isConnected);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "UaUxController::ConnectionValidation - Exception caught", ex);
            }
        }

        //supported vpn validation
        public void SupportedVpnValidation(bool isVpnConnected, bool isSupportedVpn)
        {
            try
            {
                // The unsupported-VPN flag is set only when a VPN is connected and it is not
                // supported. With no VPN connected, the flag is always cleared.
                _trayIcon.SetUnsupportedVpn(isVpnConnected && !isSupportedVpn);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "UaUxController::SupportedVpnValidation - Exception caught", ex);
            }
        }
        
        /// <summary>Launches the browser</summary> 
        /// <param name="url">URL to launch</param> 
        /// <param name="queryArgs">Query args to pass to browser to add client and 
        /// account ids</param> 
        /// <param name="preferredBrowser">Use the browser from the filter</param> 
        /// <param name="newWindow">Open in new window or existing window</param> 
        public void LaunchBrowser(string url, Dictionary<string, string> queryArgs,
            Torvabex.Client.Common.DHQ.Browsers preferredBrowser,bool newWindow = false)
        {
            bool usingFailsafeBrowser = false;

            try
            {
                // Add query args
               
                url = AddQueryArgs(url, queryArgs);

                // Note that the filter and the args will be the same if the default 
                // browser used in the filter is failsafe browser. There is a different 
                // method for failsafe because it obtains the path. 
                FileOpenner fileOpenner = new FileOpenner();

                // The "--new-window" switch is passed only when newWindow is true; otherwise an
                // empty argument string is used.
                OpenBrowserResult result = fileOpenner.OpenBrowserUsingFallbackRules(url,
                    preferredBrowser, newWindow ? "--new-window" : String.Empty);

                // If we're here, the preferred browser was not installed.  Do a fail
                // over 
                if (result.Code != OpenBrowserResultCode.Success)
                {
                    LogMessage(LogMessageType.Warning,
                        "Warning, couldn't launch browser according to default rules! Launching failsafe browser instead!");
                    // The flag is set before the failsafe attempt, so if that attempt throws, the
                    // catch logs it instead of trying the failsafe browser a second time.
                    usingFailsafeBrowser = true;
                    UaUxController.OpenFailsafeBrowser(url, true);
                }
            }
            catch (Exception ex)
            {
                // Every path ends here with at most one failsafe attempt. A second failure is only
                // logged, never thrown.
                if (usingFailsafeBrowser)
                {
                    // We're already using the failsafe browser.  If we're here, it failed
                    // and we have no where left to go.
                    LogMessage(LogMessageType.Error,
                        "Couldn't load URL (" + url + ") in failsafe browser!", ex);
                }
                else
                {
                    //log the message that we failed to launch the browser.
                    LogMessage(LogMessageType.Critical,
                        "Error launching browser. Opening Browser in fallback browser for operating system", ex);

                    try
                    {

                        // Switch to Failsafe Browser Fallback
                        usingFailsafeBrowser = true;
                        UaUxController.OpenFailsafeBrowser(url, true);
                    }
                    catch (Exception exFailSafe)
                    {
                        LogMessage(LogMessageType.Error,
                            "Couldn't load URL (" + url + ") in failsafe browser! Out of options!",
                            exFailSafe);
                    }
                }
            }
        }

        #region Static Launch Browser Utilities

        /// <summary>
        /// Opens the failsafe browser.
        /// </summary>
        /// <param name="url">URL to load</param>
        /// <param name="isTopLevel">Whether this is a top-level navigation</param>
        /// <returns>Result of attempt to open failsafe browser</returns>
        public static OpenBrowserResult OpenFailsafeBrowser(string url,
            bool isTopLevel = true)
        {
            // Windows 10 and later use Edge, and older systems use IE. The "--new-window" switch
            // is passed only for top-level navigations.
            if (OSUtility.GetOperatingSystemInfo().IsAtLeastWindows10)
            {
                return BrowserUtility.LaunchBrowser(Browsers.Edge, url,
                    isTopLevel ? "--new-window" : String.Empty);
            }
            else
            {
                // Windows IE
                return BrowserUtility.LaunchBrowser(Browsers.IE, url,
                    isTopLevel ? "--new-window" : String.Empty);
            }
        }


        /// <summary>
        /// Adds query args to the supplied URL as placeholders on the client/server.
        /// </summary>
        /// <param name="url">URL to add arguments to</param>
        /// <param name="queryArgs">query args to add to the URL</param>
        /// <returns>URL with query args</returns>
        public string AddQueryArgs(string url,
            Dictionary<string, string> queryArgs)
        {
            
            // UriKind.RelativeOrAbsolute accepts relative strings too, so this check rejects only
            // text that cannot be read as a URI at all.
            if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out _))
            {
                throw new UriFormatException("Unable to parse url: " + url);
            }

            string urlWithArgs = url;

            // Add any passed-in query arguments
            if (queryArgs != null && queryArgs.Count > 0)
            {
                // Arguments are added one at a time in dictionary order, and each call builds on
                // the URL from the previous one. A null or empty dictionary leaves the URL
                // unchanged.
                foreach (KeyValuePair<string, string> query in queryArgs)
                {
                    urlWithArgs = HttpUtility.AddArgumentToURL(urlWithArgs, query.Key, query.Value);
                }
            }

            return urlWithArgs;
        }

        #endregion

        #region IUxController Implementation
        public void OnSplashShow(UserWindowSettings eventData)
        {
            // Notify the Agent service that the splash window is shown.
            _agent.SendMessage(new SplashShownMessage(eventData));
            InitSplash(eventData);
            SplashWindow?.ShowSplash();    
        }
        
        public void OnSplashClose()
        {
            // Notify the Agent service that the splash window closed.
            _agent.SendMessage(new SplashClosedMessage(SplashWindow?.SplashSettings));
        }

        public void OnExPopUpShowRequest(ExPopShowPayload payload)
        {
            try
            {
                InitExPopUp(payload);
                ExPopUpWindow?.ShowPopUp();
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Error, nameof(OnExPopUpShowRequest), ex);
            }
        }
        
        public void OnPopUpButtonEvent(ExPopUpButtonActionEventData eventData)
        {
            try
            {
                // Notify the Agent service that a popup button was clicked.
                _agent.SendMessage(new ExPopUpButtonMessage(eventData));
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Error, nameof(OnPopUpButtonEvent), ex);
            }
        }

        public void OnExPopUpCloseEvent(ExPopShowPayload eventData)
        {
            try
            {
                // Notify the Agent service that a popup is closing.
                _agent.SendMessage(new ExPopUpCloseMessage(eventData));
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Error, nameof(OnExPopUpCloseEvent), ex);
            }
        }

        public void OnExPopUpTimeoutEvent(ExPopShowPayload eventData)
        {
            try
            {
                // Notify the Agent service that a popup has timed out.
                _agent.SendMessage(new ExPopUpTimeoutMessage(eventData));
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Error, nameof(OnExPopUpTimeoutEvent), ex);
            }
        }



#endregion // IUxController

        #region TrayIcon Events

        /// <summary>
        /// ShowUI event handler
        /// </summary>
        /// <param name="sender">TrayIcon</param>
        /// <param name="e">n/a</param> 
        private void _trayIcon_ShowUI(object sender, EventArgs e)
        {
            try
            {
                // The Agent is checked here so a disconnected state only logs a warning. Without
                // this check, SendMessage would throw and the catch would log it as an error.
                if (_agent.IsConnected == false)
                {
                    LogMessage(LogMessageType.Warning,  "UaUxController::_trayIcon_ShowUI - Cannot show the UI. The remote agent is not connected.");
                    return;
                }

                // Send the ShowUI message to the Agent
                _agent.SendMessage(new ShowUIMessage
                    (
                        new ShowUIMessagePayload()
                        { Reason = "SystemTray", LoginUser = true })
                    );
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "UaUxController::_trayIcon_ShowUI - Exception caught", ex);
            }
        }

        /// <summary>
        /// PauseApplication event handler
        /// </summary>
        /// <param name="sender">TrayIcon</param>
        /// <param name="e">n/a</param> 
        private void _trayIcon_PauseApplication(object sender, EventArgs e)
        {
            try
            {
                if (_agent.IsConnected == false)
                {
                    LogMessage(LogMessageType.Warning,
                        "UaUxController::_trayIcon_PauseApplication - Cannot pause the Agent. The remote agent is not connected.");
                    return;
                }

                //send pause agent message
                _agent.SendMessage(new PauseAgentMessage
                    (
                        new PauseAgentCommandArgs() { Reason = "SystemTray" }
                    ));


            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    "UaUxController::_trayIcon_PauseApplication - Exception caught", ex);
            }
        }

        /// <summary>
        /// ResumeApplication event handler
        /// </summary>
        /// <param name="sender">TrayIcon</param>
        /// <param name="e">n/a</param> 
        private void _trayIcon_ResumeApplication(object sender, EventArgs e)
        {
            try
            {
                if (_agent.IsConnected == false)
                {
                    LogMessage(LogMessageType.Warning,
                        "UaUxController::_trayIcon_ResumeApplication - Cannot resume the Agent. The remote agent is not connected.");
                    return;
                }


                //send resume agent message
                _agent.SendMessage(new ResumeAgentMessage
                    (
                        new ResumeAgentCommandArgs() { Reason = "SystemTray" }
                    ));
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    "UaUxController::_trayIcon_ResumeApplication - Exception caught",
                    ex);
            }
        }

        /// <summary>
        /// ExitApplication event handler
        /// </summary>
        /// <param name="sender">TrayIcon</param>
        /// <param name="e">n/a</param> 
        private void _trayIcon_ExitApplication(object sender, EventArgs e)
        {
            // This flag is never set to true, so the finally block always exits the process, even
            // on the early return when the Agent is not connected.
            bool shutdownEnvironment = false;

            try
            {
                if (_agent.IsConnected == false)
                {
                    LogMessage(LogMessageType.Warning,
                        "UaUxController::_trayIcon_ExitApplication - Cannot tell the Agent to exit. The remote agent is not connected.");
                    return;
                }

                // Tell the Agent that the User Agent is going away
                _agent.SendMessage(new WSMessage(WSMessageType.USER_AGENT_EXITING));

                // Tell the Agent that we're shutting down
                _agent.SendMessage(new ShutdownAgentMessage());

                _agent.Disconnect();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    "UaUxController::_trayIcon_ExitApplication - Exception caught",
                    ex);
                // The shutdown helper runs only when talking to the Agent failed. It is started
                // before Environment.Exit ends this process.
                RunElsavexShutdown();
            }
            finally
            {
                if (!shutdownEnvironment)
                {
                    Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Runs Elsavex.Shutdown.exe. Runs silently
        /// </summary>
        void RunElsavexShutdown()
        {
            try
            {
                // The path is built from the current working directory, not from the executable's
                // folder, so it only finds the helper when the process was started from there.
                string shutdownPath = System.IO.Path.Combine
                    (
                    Environment.CurrentDirectory,
                    "Elsavex.Shutdown.exe"
                    );

                LogMessage(LogMessageType.Information,
                    "UaUxController - Running Elsavex.Shutdown...");
                if (System.Diagnostics.Process.Start(shutdownPath) == null)
                {
                    LogMessage(LogMessageType.Information,
                        "UaUxController - Elsavex.Shutdown failed to start");
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    "UserAgentProxy::RunElsavexShutdown() - Exception caught", ex);
            }
        }

        #endregion // TrayIcon events
    }
}
