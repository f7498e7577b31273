/*
 * Acts on startup command-line options once a user agent logs on. It may open the UI and may open
 * a named location, removing each option after it is used.
 */
using Agent.ServiceCommands.Commands;
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.Logging;
using Torvabex.DNS.Service.SDK;
using Torvabex.DNS.Service.SDK.Messages;
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK.Model;
using System;

namespace Agent.AppEvents.Listeners
{
    internal class UserAgentEventListener : ElsavexAppEventListener
    {
        #region Construction

        static UserAgentEventListener()
        {
            AddFactory<UserAgentEventListener>();
        }

        #endregion

        #region IAppEventListener

        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {
            base.RegisterEventHandlers(events);

            events.Subscribe(AppEventType.UserAgentLoggedOn, OnUserAgentLoggedOn);
        }

        #endregion

        #region Event Handler Methods

        private void OnUserAgentLoggedOn(object sender, IAppEvent appEvent)
        {
            try
            {
                LogEvent(appEvent, "OnUserAgentLoggedOn");

                // The option is removed after the command fires, so a later logon in the same
                // process does not open the UI again.
                if (AppController?.CommandLine?.ContainsKey("showUI") == true)
                {
                    ServiceCommands.FireCommand(this, new ShowUICommand("startup", true, Browsers.Unknown));

                    AppController?.CommandLine.RemoveArgument("showUI");
                }

                if (AppController?.CommandLine?.ContainsKey("namedLocation") == true)
                {
                    // The option's value is passed as the location. Both options are checked
                    // independently, so a single logon can trigger both actions.
                    AppController?.ProcessNamedLocation(AppController?.CommandLine["namedLocation"]);

                    AppController?.CommandLine?.RemoveArgument("namedLocation");
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed. An exception while showing the UI therefore
                // also skips the named location step.
                LogMessage(LogMessageType.Error,
                                      "UserAgentEventListener::OnUserAgentLoggedOn - Exception caught!", ex);
            }
        }

        #endregion
    }
}
