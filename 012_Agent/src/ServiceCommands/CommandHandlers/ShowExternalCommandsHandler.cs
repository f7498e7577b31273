/*
 * Carries out commands that ask the user session to show something: the main UI in a browser, a
 * splash screen or an external popup. The static constructor registers a factory for this
 * listener, and RegisterEventHandlers binds one handler per command ID. Each handler logs the
 * command and then does its work inside Task.Run without awaiting it, so the dispatcher is not
 * held up by user-session calls. Exceptions inside those tasks are caught there and logged,
 * because nothing waits on the task.
 */
using Agent.ServiceCommands.Commands;
using Agent.WebMessaging.Messages;
using Agent.WebMessaging.Messages.MessagePayloads;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Agent.ServiceCommands.CommandHandlers
{
    class ShowExternalCommandsHandler : ElsavexServiceCommandListener
    {
        static ShowExternalCommandsHandler()
        {
            // Runs once before first use of the type, registering this listener type with
            // ServiceCommandListener<App>.
            ServiceCommandListener<App>.AddFactory<ShowExternalCommandsHandler>();
        }

        protected override void RegisterEventHandlers(IServiceCommandDistributor commands)
        {
            commands.Subscribe(ServiceCommandId.ShowUI, OnShowUI);
            commands.Subscribe(ServiceCommandId.ShowSplash, OnShowSplash);
            commands.Subscribe(ServiceCommandId.ShowExPopUp, OnShowExPopUp);
        }

        #region cmd handlers

        private void OnShowUI(object sender, ServiceCommand command)
        {
            try
            {
                LogCommand(command);

                // The arguments are read before the task starts, so a missing payload only logs a
                // warning and no task is started.
                ShowUIMessagePayload args = command.GetCommandArgs<ShowUIMessagePayload>();
                if (args == null)
                {
                    LogMessage(Torvabex.Client.Common.Logging.LogMessageType.Warning,"SHowExternalCommandHandler::OnShowUI() - Command arguments are null. Returning.");
                    return;
                }

                //handle in separate thread
                Task.Run(async () =>
                {
                    try
                    {
                        // The query arguments stay empty unless a login below returns a refresh
                        // token.
                        Dictionary<string, string> queryArgs = new Dictionary<string, string>();
                        if (args.LoginUser)
                        {
                            //login user before navigating to anything
                            //this could cause a login dialog to launch
                            try
                            {
                                // A failed login is caught in its own try, so the splash and the
                                // browser are still shown, just without a token.
                                string refreshToken = await Front?.Licenses?.Login();
                                if (!string.IsNullOrEmpty(refreshToken))
                                {
                                    // The token is passed on to ShowBrowser under the "refToken"
                                    // key.
                                    queryArgs["refToken"] = refreshToken;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogException(command, ex);
                            }
                        }

                        // The splash is requested without awaiting it, so it runs while the
                        // browser call below proceeds.
                        Comm?.UserAgentProxy?.ShowSplash();
                        //this will launch the browser in the user session if it is not already open
                        await Comm?.UserAgentProxy?.ShowBrowser(string.Empty, "ui", args?.Reason ?? "unknown",true,queryArgs,args.PreferredBrowser);
                    }
                    catch (Exception ex)
                    {
                        LogException(command, ex);
                    }

                });
            }
            catch (Exception ex)
            {
                LogException(command, ex);
            }
        }

        private void OnShowSplash(object sender, ServiceCommand command)
        {

            try
            {
                LogCommand(command);

                //handle in separate thread
                Task.Run(async () =>
                {
                    try
                    {
                        // The proxy call is awaited inside the task, so its exceptions land in the
                        // catch below rather than going unobserved.
                        await Comm?.UserAgentProxy?.ShowSplash();
                    }
                    catch (Exception ex)
                    {
                        LogException(command, ex);
                    }

                });
            }
            catch (Exception ex)
            {
                LogException(command, ex);
            }
        }

        private void OnShowExPopUp(object sender, ServiceCommand command)
        {
            try
            {
                LogCommand(command);

                //handle in separate thread
                Task.Run(async () =>
                {
                    try
                    {
                        // Unlike OnShowUI, the payload is read inside the task, so a missing
                        // payload is only noticed once the task has started.
                        ExPopShowPayload popUpArgs = command.GetCommandArgs<ExPopShowPayload>();
                        if (popUpArgs == null)
                        {
                            // A null payload is logged as an exception, and no popup request is
                            // sent.
                            LogException(command, new Exception("ShowExternalCommandsHandler::OnShowExPopUp - Could not send popup request. Payload is null."));
                            return;
                        }
                        // The payload is forwarded unchanged to the user agent proxy.
                        await Comm?.UserAgentProxy?.ShowExPopUp(popUpArgs);
                    }
                    catch (Exception ex)
                    {
                        LogException(command, ex);
                    }

                });
            }
            catch (Exception ex)
            {
                LogException(command, ex);
            }
        }

        #endregion



    }
}
