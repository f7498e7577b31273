/*
 * Runs the client installer once a client update package has finished downloading. The static
 * constructor registers the listener type through AddFactory, and RegisterEventHandlers subscribes
 * one handler to the download-completed event. The handler reads the package info from the event
 * and returns early when that info is missing. It also returns early on a first run or in a debug
 * build, unless the update is forced. It then builds an UpdateInstaller, unregisters native
 * messaging and starts the install. Every exception is caught and logged, so none reaches the
 * event distributor.
 */
using Agent.AppEvents.Events;
using Agent.ClientUpdate;
using Torvabex.Client.Common.Logging;

namespace Agent.AppEvents.Listeners
{
    internal class ClientUpdateEventListener : ElsavexAppEventListener
    {
        /// <summary>
        /// Runs once, before the type is first used, and registers this listener type through
        /// AddFactory.
        /// </summary>
        static ClientUpdateEventListener()
        {
            AddFactory<ClientUpdateEventListener>();
        }

        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {
            // The base registrations run first, and this listener adds only the download-completed
            // subscription.
            base.RegisterEventHandlers(events);

            events.Subscribe(AppEventType.ClientUpdatePackageDownloadCompleted, OnClientUpdatePackageReady);
        }

        private void OnClientUpdatePackageReady(object sender, IAppEvent e)
        {
            try
            {
                LogMessage(LogMessageType.DEBUG,
                    $"{nameof(ClientUpdateEventListener)} - " +
                    $"Service event received. Client update package ready");

                var updatePackageInfo = e.GetEventData<ClientPackageUpdateInfo>();
                if (updatePackageInfo == null)
                {
                    LogMessage(LogMessageType.WARN, $"{nameof(ClientUpdateEventListener)} - " +
                                                     $"Event data is null. Expected object of type '{nameof(ClientPackageUpdateInfo)}'!");
                    return;
                }

                // A forced update skips this gate and the debug gate below. For example,
                // IsFirstRun true with IsForcedUpdate false logs a warning and returns, while
                // IsForcedUpdate true goes on to install.
                if (EventEnvironment.StateManager.IsFirstRun && !updatePackageInfo.IsForcedUpdate)
                {
                    LogMessage(LogMessageType.WARN, $"{nameof(ClientUpdateEventListener)} - " +
                                                     $"{nameof(EventEnvironment.StateManager)}.IsFirstRun is set, the agent will not be updated.");
                    return;
                }

                if (App.IsDebug && !updatePackageInfo.IsForcedUpdate)
                {
                    LogMessage(LogMessageType.CONFIG, $"{nameof(ClientUpdateEventListener)} - " +
                                                      $"Running in DEBUG MODE. Update will not be applied.");
                    return;
                }

                // Any missing link in the null-conditional chain passes null install arguments to
                // the installer. Whether the installer can run is decided only by IsInitialized
                // below.
                var installer = new UpdateInstaller(updatePackageInfo.FilePathName,
                    EventEnvironment?.AppController?.ClientUpdateManager?.UpdateData?.InstallPackageUpdateArgs, Log);

                if (!installer.IsInitialized)
                {
                    // Throwing here sends control to the catch below, which logs the failure and
                    // leaves native messaging still registered.
                    throw new Exception(
                        $"{nameof(ClientUpdateEventListener)}::{nameof(OnClientUpdatePackageReady)}() - installer failed to initialize.");
                }

                LogMessage(LogMessageType.DEBUG, $"{nameof(ClientUpdateEventListener)} - " +
                                                 $"Starting install & unregistering Native Messaging Host for the update.");

                
                // Native messaging is unregistered before StartInstall, so the host is already
                // unregistered when the install begins.
                EventEnvironment?.AppController?.CommController?.UnregisterNativeMessaging();
                
                installer.StartInstall();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, $"{nameof(ClientUpdateEventListener)} - " +
                                                 $"exception caught in {nameof(OnClientUpdatePackageReady)}.", ex);
            }
        }
    }
}
