/*
 * Publish/subscribe hub for app events. Listeners register as whole subscribers or as per-type
 * callbacks, and FireEvent accepts a type alone, a type with data, or a prebuilt event.
 */
using System;

namespace Agent.AppEvents
{
    public interface IAppEventDistributor
    {
        void Subscribe(IAppEventSubscriber subscriber);

        void Subscribe(AppEventType type, Action<object, IAppEvent> action);

        void Unsubscribe(IAppEventSubscriber subscriber);

        void Unsubscribe(AppEventType type, Action<object, IAppEvent> action);

        void FireEvent(object sender, AppEventType type);

        void FireEvent<TYPE>(object sender, AppEventType type, TYPE eventData);

        void FireEvent(object sender, IAppEvent t);
    }
}
