/*
 * Applies updated user settings to the DNS service and then echoes the current settings to
 * clients. OnUserSettingsUpdated runs two steps in order. EnableBlockLists switches each blocklist
 * on or off, limited by the licensing recorded in saved DNS settings. SendDomainBlacklists then
 * pushes the domain and URL lists and removes entries dropped since the previous settings. Each
 * step wraps its failures in UserSettingsEventListenerException, which the handler logs, and a
 * failure stops all later steps, including the client message.
 */
using Agent.AppEvents.Events;
using Torvabex.Client.Common.Logging;
using Torvabex.DNS.Service.SDK.Messages;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.AppEvents.Listeners
{
    internal class UserSettingsEventListener : ElsavexAppEventListener
    {

        static UserSettingsEventListener()
        {
            AddFactory<UserSettingsEventListener>();
        }

        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {
            base.RegisterEventHandlers(events);
            events.Subscribe(AppEventType.UserSettingsUpdated, OnUserSettingsUpdated);
        }

        private void OnUserSettingsUpdated(object sender, IAppEvent appEvent)
        {
            try
            {
                var eventData = appEvent?.GetEventData<UserSettingsUpdatedEventData>();

                if (eventData == null)
                {
                    LogNullEventData(nameof(UserSettingsEventListener), appEvent);

                    return;
                }

                EnableBlockLists(eventData);
                SendDomainBlacklists(eventData);

                // Clients receive CurrentSettings only after both DNS steps have finished without
                // throwing.
                CommController.SendToClients(
                        new WSPayloadMessage<UserSettings>(WSMessageType.ELSAVEX_USER_SETTINGS,
                            eventData.SettingsContainer.CurrentSettings));

            }
            catch (Exception ex)
            {
                LogUnexpectedException("UserSettingsEventListener::OnUserSettingsUpdated()", appEvent, ex);
            }
        }

        /// <summary>
        /// A null blocklist is turned into an exception, so it surfaces through the wrapper below
        /// instead of quietly sending nothing.
        /// </summary>
        private void EnableBlockLists(UserSettingsUpdatedEventData eventData)
        {
            try
            {
                var blocklists = eventData.SettingsContainer?.GetBlocklist();

                if (blocklists == null)
                {
                    throw new Exception("The blocklist is null.");
                }

                LogMessage(LogMessageType.Debug, $"{nameof(UserSettingsEventListener)}::{nameof(EnableBlockLists)}() - Checking if user is licensed for blocklists.");
                // Licensing comes from DNS settings saved under this key. If none are saved,
                // prevDnsSettings is null and every requested value passes through unchanged.
                var prevDnsSettings = CommController.RestoreSetting<Torvabex.DNS.Service.SDK.Model.DnsSettings>("Elsavex_DnsSettings");
                CommController.EnableBlocklistsByFeatureFlags(prevDnsSettings?.BlockListInfos, prevDnsSettings?.FeatureFlagsMap);

                foreach (var item in blocklists)
                {
                    var blockType = item.Value;
                    // Blocklist names are matched case-insensitively by lowering both sides. The
                    // first match wins, and when nothing matches the user's choice is kept.
                    var responseBlockType = prevDnsSettings?.BlockListInfos.Where(t => t.Type.ToLower() == item.Key.ToLower()).FirstOrDefault();

                    //Here we check if the user is not licensed to the blocklist
                    if (responseBlockType?.Enabled == false && blockType == true)
                    {
                        // Only a requested true is overridden. For example, key ads with value
                        // true and a saved entry Ads whose Enabled is false sends false, while a
                        // requested false is never turned on.
                        blockType = false;
                        LogMessage(LogMessageType.Debug, $"{nameof(UserSettingsEventListener)}::{nameof(EnableBlockLists)}() - User is not licensed for {item.Key}, disabling blocklist");
                    }

                    // A message is sent for every blocklist entry, enabled or not, so the DNS
                    // service receives each list's state on every update.
                    DnsServiceProxy.SendMessage(new EnableBlockListMessage(item.Key, blockType), true);
                }
            }
            catch (Exception ex)
            {
                throw new UserSettingsEventListenerException($"{nameof(UserSettingsEventListener)}::SendBlockLists()", ex);
            }

        }

        private void SendDomainBlacklists(UserSettingsUpdatedEventData eventData)
        {
            try
            {
                if (eventData.SettingsContainer?.CurrentSettings == null)
                {
                    throw new Exception("The settings provided are null.");
                }

                // GetSettings drops entries with empty domains and always returns a list. A null
                // source list throws inside it, and that is wrapped like any other failure.
                var domainBlackList = GetSettings(eventData.SettingsContainer.GetDomainBlacklist());
                var domainWhiteList = GetSettings(eventData.SettingsContainer.GetDomainWhitelist());

                if (domainBlackList == null || domainWhiteList == null)
                {
                    throw new Exception("The properties blacklist and/or whitelist are missing from the user settings.");
                }

                // Every current entry is re-sent on each update, not only the new ones.
                domainBlackList.ForEach(item =>
                {
                    DnsServiceProxy.SendMessage(new AddDomainBlackListMessage(item), true);
                });

                domainWhiteList.ForEach(item =>
                {
                    DnsServiceProxy.SendMessage(new AddDomainWhiteListMessage(item), true);
                });

                // A missing URL whitelist becomes an empty list, so the allowed URL gate message
                // is always sent, even when it is empty.
                List<string>? urls = eventData.SettingsContainer.GetUrlWhitelist()?.Select(item => item.Url).ToList();
                urls ??= new List<string>();

                // Allow listed urls perform default behavior
                List<string> finalurls = urls;

                DnsServiceProxy.SendMessage(new SetAllowedUrlGateMessage(finalurls), true);

                // Removal messages are sent only when previous settings exist to compare against.
                if (eventData.SettingsContainer?.PreviousSettings == null)
                {
                    return;
                }


                var prevDomainBlackList = GetSettings(eventData.SettingsContainer.GetPrevDomainBlacklist());
                var prevDomainWhiteList = GetSettings(eventData.SettingsContainer.GetPrevDomainWhitelist());

                // Entries to remove are the previous ones missing from the current list, compared
                // with case-sensitive string equality. For example, previous a.com and b.com
                // against current b.com removes a.com only.
                var domainBlacklistToRemove = prevDomainBlackList.Where(item => !domainBlackList.Contains(item)).ToList();
                var domainWhitelistToRemove = prevDomainWhiteList.Where(item => !domainWhiteList.Contains(item)).ToList();

                domainBlacklistToRemove.ForEach(item =>
                {
                    DnsServiceProxy.SendMessage(new RemoveDomainBlacklistMessage(item), true);
                });

                domainWhitelistToRemove.ForEach(item =>
                {
                    DnsServiceProxy.SendMessage(new RemoveDomainWhiteListMessage(item), true);
                });

            }
            catch (Exception ex)
            {
                throw new UserSettingsEventListenerException($"{nameof(UserSettingsEventListener)}::SendDomainLists()", ex);
            }
        }

        /// <summary>
        /// Collects the non-empty Domain values in their original order, keeping duplicates. The
        /// same helper serves both the block list and the allow list.
        /// </summary>
        private List<string> GetSettings(List<DomainListItem> domains)
        {
            List<string> blackList = new();

            foreach (var domain in domains)
            {
                if (!string.IsNullOrEmpty(domain.Domain))
                {
                    blackList.Add(domain.Domain);
                }
            }

            return blackList;
        }

        /// <summary>
        /// Carries the name of the failing step in its message, with the original exception as the
        /// inner exception.
        /// </summary>
        public class UserSettingsEventListenerException : Exception
        {
            public UserSettingsEventListenerException() { }
            public UserSettingsEventListenerException(string message) : base(message) { }
            public UserSettingsEventListenerException(string message, System.Exception innerException) : base(message, innerException) { }
        }

    }
}
