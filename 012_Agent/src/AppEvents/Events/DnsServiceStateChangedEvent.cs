/*
 * Event for the DnsServiceStateChanged type. Its payload carries a DnsServiceState in a property
 * named UpdatedSettings, and the parameterless constructor leaves the whole payload null.
 */
using Torvabex.DNS.Service.SDK.Model;

namespace Agent.AppEvents.Events
{
    public class DnsServiceStateChangedEvent : IAppEvent<DnsServiceStateChangedEventData>
    {
        public DnsServiceStateChangedEvent() : base(AppEventType.DnsServiceStateChanged) { }
        public DnsServiceStateChangedEvent(DnsServiceStateChangedEventData data) : base(AppEventType.DnsServiceStateChanged, data) { }
    }

    public class DnsServiceStateChangedEventData
    {
        public DnsServiceState UpdatedSettings { get; set; }
    }
}
