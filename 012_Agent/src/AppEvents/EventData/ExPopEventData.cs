/*
 * Payloads for ExPop notification events. The base class records the source and any IterableData,
 * and the button-action subclass adds the pressed button, its action and a context string. That
 * subclass can be built empty or copied from an ExPopUpButtonPressedPayload.
 */
using Agent.Deceptors;
using Agent.ServiceCommands.Commands;
using Agent.WebMessaging.Messages.MessagePayloads;

using Torvabex.Client.Common.Extensions;

using System.Collections.Generic;

namespace Agent.AppEvents.EventData
{
    public class ExPopNotificationEventData
    {
        public string Source { get; set; }
        public IterableData IterableData { get; set; }
    }

    public class ExPopUpButtonActionEventData : ExPopNotificationEventData
    {
        public string ButtonId { get; set; }
        public string ActionId { get; set; }
        public string ContextData { get; set; }

        public ExPopUpButtonActionEventData()
        {
            // A new instance carries a serialized empty ExPopNamedLocationParams in ContextData
            // rather than null.
            ContextData = new ExPopNamedLocationParams().ToJson();
        }

        public ExPopUpButtonActionEventData(ExPopUpButtonPressedPayload payload)
        {
            ActionId = payload.ActionId;
            ButtonId = payload.ButtonId;
            IterableData = payload.IterableData;
            // Source is "Iterable" when the payload carries IterableData and "Unknown" otherwise.
            Source = payload.IterableData != null ? "Iterable" : "Unknown";
            ContextData = payload.ContextData;
        }
    }

    public class ExPopNamedLocationParams
    {
        public string NamedLocation { get; set; }
        public string UrlRoute { get; set; }
        public string PreferredBrowser { get; set; }
        public Dictionary<string, string> NamedLocationParams { get; set; }
    }
}
