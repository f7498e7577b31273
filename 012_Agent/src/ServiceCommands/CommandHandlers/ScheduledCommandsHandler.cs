/*
 * Reacts to pre-scheduled service commands such as update checks, license checks, status checks,
 * block-count refreshes, ending the first run and starting software or file clean-up scans. The
 * static constructor registers a factory for this listener with ServiceCommandListener<App>, and
 * RegisterEventHandlers binds each command ID to one handler. Each handler logs the command and
 * records a UTC timestamp in ElsavexAgentRegState. Longer work is started on the thread pool and
 * not awaited, so the dispatcher returns right away. Because nothing observes those tasks, each
 * task body catches its own exceptions and passes them to LogException.
 */
using Agent.AppEvents;
using Agent.ServiceCommands.Commands;
using Agent.State.Registry;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.NativeMessaging.SDK;
using System;
using System.Threading.Tasks;

namespace Agent.ServiceCommands.CommandHandlers
{
    /// <summary>
    /// These command handlers are purely based on pre-scheduled tasks. No tray commands or external command concepts here
    /// </summary>
    class ScheduledCommandsHandler : ElsavexServiceCommandListener
    {
        /// <summary>
        /// A static constructor runs once before the type is first used, and that is the point at
        /// which the factory gets registered.
        /// </summary>
        static ScheduledCommandsHandler()
        {
            ServiceCommandListener<App>.AddFactory<ScheduledCommandsHandler>();
        }

        protected override void RegisterEventHandlers(IServiceCommandDistributor commands)
        {
            // Each command ID maps to exactly one handler in this class.
            commands.Subscribe(ServiceCommandId.CheckForUpdates, OnDoClientUpdate);
            commands.Subscribe(ServiceCommandId.UpdateBlockCounts, OnUpdateBlockCountsCommand);
            commands.Subscribe(ServiceCommandId.CheckLicense, OnCheckLicenseCommand);
            commands.Subscribe(ServiceCommandId.DoStatusCheck, OnStatusCheckCommand);
            commands.Subscribe(ServiceCommandId.EndFirstRun, OnEndFirstRun);
            commands.Subscribe(ServiceCommandId.StartScheduledSoftwareScans, OnStartScheduledSoftwareScans);
            commands.Subscribe(ServiceCommandId.StartFileCleanUpScan, OnStartFileCleanUpScans);
        }

        #region handler cmds

        private void OnStatusCheckCommand(object arg1, ServiceCommand command)
        {
            try
            {
                LogCommand(command);

                // The outer try only covers starting the task; errors raised inside the task are
                // caught by the inner try.
                Task.Run(async () =>
                {
                    //run async task and dont await
                    try
                    {
                        await AppController.SettingsManager?.UpdateAppSettings(ElsavexAgentRegState.CurrentChannel,true);

                        // The status-check time is written only after the settings update finishes
                        // without throwing, so a failed update keeps the previous timestamp.
                        ElsavexAgentRegState.LastStatusCheckDateUtc = DateTime.UtcNow;

                        // Log deletion is skipped whenever the settings update throws, because it
                        // comes after that call in the same try.
                        NativeMessagingHost.DeleteLogs();
                    }
                    catch (Exception ex)
                    {
                        LogException(command, ex);
                    }
                });

            }
            catch (Exception ex)
            {
                //Push exceptions to the logs. This will bubble up through auto update
                LogException(command, ex);
            }
        }


        private void OnCheckLicenseCommand(object arg1, ServiceCommand command)
        {
            try
            {
                LogCommand(command);
                // Unlike the status check, this time is recorded before the background check
                // starts, so it is set even if the license check later fails.
                ElsavexAgentRegState.LastCheckLicenseDateUtc = DateTime.UtcNow;

                Task.Run(async () =>
                {
                    try
                    {
                        //Re-fresh the customer's license. 
                        if (AppController.LicenseManager == null) return;
                        // The null check just above makes the task end quietly when no license
                        // manager is available.
                        await AppController.LicenseManager?.CheckLicense();
                    }
                    catch (Exception ex)
                    {
                        LogException(command, ex);
                    }
                });
            }
            catch (Exception ex)
            {
                //Push exceptions to the logs. This will bubble up through auto update
                LogException(command, ex);
            }
        }


        private void OnUpdateBlockCountsCommand(object sender, ServiceCommand command)
        {
            try
            {
                LogCommand(command);
                ElsavexAgentRegState.LastUpdateBlockCountsDateUtc = DateTime.UtcNow;

                var reportreq = new GetLiveBlockRecords(true);

                // The lambda runs when the DNS service replies; this handler returns without
                // waiting for it.
                Comm.SendDnsMessage(reportreq, WSMessage.CreateTokenString(), response =>
                {

                    //Ok, got response
                    LiveBlockReport block_report = response.GetPayload<LiveBlockReport>();
                    // When the payload is null, only a warning is logged and no event is fired, so
                    // subscribers keep their old counts.
                    if (block_report == null)
                    {
                        LogMessage(LogMessageType.Warning, $"Cannot update block counts. The DNS service did not provide a response.");
                        return;
                    }

                    // Subscribers to DnsBlockCountsUpdated receive the report as the event data.
                    Events.FireEvent(this, AppEventType.DnsBlockCountsUpdated, block_report);

                }, true);
            }
            catch (Exception ex)
            {
                //Push exceptions to the logs
                LogException(command, ex);
            }
        }

        private void OnDoClientUpdate(object sender, ServiceCommand command)
        {
            try
            {
                LogCommand(command);

                LogMessage(LogMessageType.Info, $"Scheduled commands handler. {command.CommandId} command received.");

                //Sáhni do registra a zaznamenaj čas
                ElsavexAgentRegState.LastUpdateCheckDateUtc = DateTime.UtcNow;

                // Called inline rather than through Task.Run, so any exception it raises reaches
                // the catch below.
                UpdateManager.CheckForUpdate(false);

            }
            catch (Exception ex)
            {
                //Push exceptions to the logs. This will bubble up through auto update
                LogException(command, ex);
            }
        }


        private void OnEndFirstRun(object sender, ServiceCommand command)
        {
            try
            {
                LogCommand(command);

                // The flag is cleared first; if that throws, the schedule entry is not removed and
                // the command can fire again.
                StateManager.IsFirstRun = false;
                // Removing the entry stops EndFirstRun from being scheduled again once first-run
                // handling is done.
                AppController.ScheduledTasks.RemoveScheduleCommand(ServiceCommandId.EndFirstRun);
            }
            catch (Exception ex)
            {
                //Push exceptions to the logs. 
                LogException(command, ex);
            }

        }

        private void OnStartScheduledSoftwareScans(object sender, ServiceCommand command)
        {

            try
            {
                LogCommand(command);

                //run programscan async and dont await
                Task.Run(async () =>
                {
                    try
                    {
                        // The timestamp is written before the scans start, so it is recorded even
                        // if a scan throws.
                        ElsavexAgentRegState.LastSoftwareScanDateUtc = DateTime.UtcNow;
                        await ScanMan.StartAllSoftwareScansAsync(ScanReason.Scheduled);
                    }
                    catch (Exception ex)
                    {
                        LogException(command, ex);
                    }
                });
            }
            catch (Exception ex)
            {
                //Push exceptions to the logs. 
                LogException(command, ex);
            }

        }

        private void OnStartFileCleanUpScans(object sender, ServiceCommand command)
        {
            try
            {
                LogCommand(command);

                //run FileCleanUpScan async and dont await
                Task.Run(async () =>
                {
                    try
                    {
                        ElsavexAgentRegState.LastFileCleanUpScanDateUtc = DateTime.UtcNow;

                        // A parameter object with its default settings is used, since the
                        // scheduled run supplies no options.
                        FCUScanParams scanParams = new FCUScanParams();

                        var reason = ScanReason.Scheduled;

                        //start the filecleanup scan
                        await ScanMan.StartFileCleanUpScanAsync(reason, scanParams);
                    }
                    catch (Exception ex)
                    {
                        LogException(command, ex);
                    }

                });

            }
            catch (Exception ex)
            {
                //Push exceptions to the logs. 
                LogException(command, ex);
            }
        }

        #endregion

    }
}
