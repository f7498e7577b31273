/*
 * Relays three kinds of agent state events to connected clients over the comm controller. A static
 * constructor registers a factory with the base listener, so Initialize creates an instance, gives
 * it a log and environment, and calls RegisterEventHandlers, which subscribes one handler per
 * event type. Each handler logs the event, pulls its typed data, and wraps it in a
 * WSPayloadMessage tagged with the matching WSMessageType before calling SendToClients. Exceptions
 * inside a handler are caught and logged, so they do not reach the event distributor.
 */
using Agent.AppEvents.Events;
using LanraVik.One.MessageLib.Messaging;
using System;
using Elsavex.Front.SDK.Model;
using Agent.AppSettings;
using Torvabex.DNS.Service.SDK;
using Torvabex.DNS.Service.SDK.Model;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace Agent.AppEvents.Listeners
{
    class AgentStateEventListener : ElsavexAppEventListener
    {
        /// <summary>
        /// C# runs a static constructor before the type is first used, and only once, so the
        /// factory joins the shared list a single time; Initialize later invokes it to build this
        /// listener.
        /// </summary>
        static AgentStateEventListener()
        {
            AddFactory<AgentStateEventListener>();
        }

        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {
            // Keeps any subscriptions made by the base class before adding this listener's own.
            base.RegisterEventHandlers(events);

            events.Subscribe(AppEventType.AgentPaused, OnAgentPaused);
            events.Subscribe(AppEventType.AgentPauseResumed, OnAgentResumed);
            events.Subscribe(AppEventType.DnsBlockCountsUpdated, OnDnsBlockCountsUpdated);
        }

        void OnAgentPaused(object sender, IAppEvent appEvent)
        {
            try
            {
                LogEvent("AgentStateEventListener", appEvent);

                // The null-conditional makes evt null for a null event as well as for missing
                // data, so both cases take the warning path.
                var evt = appEvent?.GetEventData<AgentPausedEventData>();

                if (evt == null)
                {
                    LogNullEventData("AgentStateEventListener", appEvent);
                    return;
                }

                CommController.SendToClients(
                    new WSPayloadMessage<AgentPausedEventData>(WSMessageType.ELSAVEX_AGENT_PAUSED, evt));
            }
            catch (Exception ex)
            {
                LogUnexpectedException("AgentStateEventListener", appEvent, ex);
            }
        }

        void OnAgentResumed(object sender, IAppEvent appEvent)
        {
            try
            {
                LogEvent("AgentStateEventListener", appEvent);

                var evt = appEvent?.GetEventData<AgentResumedEventData>();

                if (evt == null)
                {
                    LogNullEventData("AgentStateEventListener", appEvent);
                }
                CommController.SendToClients(
                    new WSPayloadMessage<AgentResumedEventData>(WSMessageType.ELSAVEX_AGENT_RESUMED, evt));
            }
            catch (Exception ex)
            {
                LogUnexpectedException("AgentStateEventListener", appEvent, ex);
            }
        }

        void OnDnsBlockCountsUpdated(object sender, IAppEvent appEvent)
        {
            try
            {
                LogEvent("AgentStateEventListener", appEvent);

                var evt = appEvent?.GetEventData<LiveBlockReport>();

                if (evt == null)
                {
                    LogNullEventData("AgentStateEventListener", appEvent);
                    return;
                }

                CommController.SendToClients(
                    new WSPayloadMessage<LiveBlockReport>(WSMessageType.ELSAVEX_LIVE_BLOCKS, evt));
            }
            catch (Exception ex)
            {
                LogUnexpectedException("AgentStateEventListener", appEvent, ex);
            }
        }

    }
}
