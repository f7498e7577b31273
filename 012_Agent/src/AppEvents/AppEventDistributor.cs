/*
 * Delivers app events to two kinds of listeners: delegates registered for one event type, and
 * subscribers that receive every event. FireEvent first calls the type's delegates, then each
 * whole subscriber, in that order. It works from copies of both collections, so a listener that
 * subscribes or unsubscribes during delivery does not disturb the current pass. An exception from
 * one listener is logged, and delivery goes on to the rest. The constructor also hands this
 * instance to AppEventListener's initializer.
 */
using Elsavex.Client.Common.Logging;
using Agent.AppEvents;
using Agent.AppEvents.Events;
using Agent.AppEvents.Listeners;
using Torvabex.Client.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Threading;
using Torvabex.Client.Common.Threading;

namespace Agent.AppEvents
{
	public class AppEventDistributor<ENVIRONMENT> : MessageLogSource, IAppEventDistributor
	{
		/// <summary>
		/// Guards _subscribers so that Subscribe and Unsubscribe exclude a snapshot being taken in
		/// FireEvent; recursion is allowed, so a listener that subscribes from inside a locked
		/// section does not deadlock.
		/// </summary>
		private ReaderWriterLockSlim _rwlSubscribers = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
		private SynchronizedCollection<IAppEventSubscriber> _subscribers = new SynchronizedCollection<IAppEventSubscriber>();
		/// <summary>
		/// One delegate collection per event type, created the first time a delegate subscribes to
		/// that type and kept afterwards even once it is empty.
		/// </summary>
		private ConcurrentDictionary<AppEventType, SynchronizedCollection<Action<object, IAppEvent>>> _handlers = new ConcurrentDictionary<AppEventType, SynchronizedCollection<Action<object, IAppEvent>>>();

		public AppEventDistributor(ENVIRONMENT environment, IMessageLog log): base(log)
		{
			// Passes this distributor to AppEventListener's static initializer, so the distributor
			// must exist before that initializer runs.
			AppEventListener<ENVIRONMENT>.Initialize(environment, this, log);
		}

		public void FireEvent(object sender, AppEventType type)
		{
			// Wraps the bare type in an event with no payload and forwards it to the IAppEvent
			// overload, with this distributor as the sender.
			FireEvent(this, new AppEvent(type));
		}

		public void FireEvent<TYPE>(object sender, AppEventType type, TYPE eventData)
		{
			// Wraps the payload in a typed event and forwards it the same way as the payload-free
			// overload.
			FireEvent(this, new IAppEvent<TYPE>(type, eventData));
		}

		public void FireEvent(object sender, IAppEvent appEvent)
		{
			try
			{
				// Look for exact handlers for event
				SynchronizedCollection<Action<object, IAppEvent>> handlers;
				if (_handlers.TryGetValue(appEvent.EventType, out handlers))
				{
					List<Action<object, IAppEvent>> snapshot;
					// Copies the handlers under the collection's own lock, so a handler that
					// subscribes or unsubscribes while running changes the live list rather than
					// the one being iterated.
					lock (handlers.SyncRoot)
						snapshot = new List<Action<object, IAppEvent>>(handlers);
					foreach (Action<object, IAppEvent> handler in snapshot)
					{
						try
						{
							handler(sender, appEvent);
						}
						catch (Exception ex)
						{
							LogMessage(LogMessageType.Error, $"AppEventDistributor::FireEvent() - Exception " +
								$"caught while calling event handler for event {appEvent.EventType}. Continuing...", ex);
						}
					}
				}

				// Snapshot subscribers under the read lock before distributing events
				FrozenSet<IAppEventSubscriber> subscribers;
				using (new SingleRead(_rwlSubscribers))
				{
					// ToFrozenSet drops duplicates, so a subscriber added twice is called once per
					// event.
					subscribers = _subscribers.ToFrozenSet();
				}

				// Look for handlers for whole subscribers
				foreach (IAppEventSubscriber subscriber in subscribers)
				{
					try
					{
						subscriber.OnAppEvent(sender, appEvent);
					}
					catch (Exception ex)
					{
						LogMessage(LogMessageType.Error, $"AppEventDistributor::FireEvent() - Exception " +
							$"caught while distributing event {appEvent.EventType} to subscribers.", ex);
					}
				}
			}
			catch (Exception e)
			{
				// Reached by failures outside the per-listener catches, such as a null event,
				// which throws when its EventType is read.
				LogMessage(LogMessageType.Error, "AppEventDistributor::FireEvent() - Error sending event", e);
			}
		}

		/// <summary>
		/// Subscribe to all events from the AppEventDistributor
		/// </summary>
		/// <param name="subscriber">the callback that will get called when event is delivered</param>
		public void Subscribe(IAppEventSubscriber subscriber)
		{
			using (new SingleWrite(_rwlSubscribers))
			{
				// Duplicates are not checked, so the same subscriber can be stored twice. Each
				// Unsubscribe call removes only one copy.
				_subscribers.Add(subscriber);
			}
		}

		public void Subscribe(AppEventType type, Action<object, IAppEvent> action)
		{
			try
			{
				// Adding the same delegate twice makes it run twice per event. The empty
				// collection passed to GetOrAdd is discarded when the type already has one.
				_handlers.GetOrAdd(type, new SynchronizedCollection<Action<object, IAppEvent>>()).Add(action);
			}
			catch (Exception ex)
			{
				LogMessage(LogMessageType.Error, "Exception caught in AppEventDistributor::Subscribe(AppEventType, Action<>)", ex);
			}
		}

		public void Unsubscribe(IAppEventSubscriber subscriber)
		{
			try
			{
				using (new SingleWrite(_rwlSubscribers))
				{
					// Remove takes out a single matching entry, and a missing subscriber is only
					// logged.
					if (!_subscribers.Remove(subscriber))
					{
						LogMessage(LogMessageType.Verbose, "Subscriber not found in AppEventDistributor::Unsubscribe(IAppEventSubscriber)");
					}
				}
			}
			catch (Exception ex)
			{
				LogMessage(LogMessageType.Error, "Exception caught in AppEventDistributor::Unsubscribe(IAppEventSubscriber)", ex);
			}
		}

		/// <summary>
		/// This removes all the event subscribers that are associated with the event type that we pass in. 
		/// The delegate Action is used to find a match.
		/// 
		/// Action see: https://social.msdn.microsoft.com/Forums/en-US/4024cf15-385e-4f19-abcf-d8e2254e04dd/delegate-equality
		/// </summary>
		/// <param name="type"></param>
		/// <param name="action"></param>
		public void Unsubscribe(AppEventType type, Action<object, IAppEvent> action)
		{
			try
			{
				SynchronizedCollection<Action<object, IAppEvent>> handler;
				// Delegates match by target and method, so a lambda created anew at the
				// unsubscribe site does not match the one that was registered.
				if (_handlers.TryGetValue(type, out handler))
				{
					// This only removes one instance where action matches.
					if (!handler.Remove(action))
						LogMessage(LogMessageType.Verbose, $"AppEventDistributor::Unsubscribe(ServiceEventType, Action) - " +
							$"The event handler being unsubscribed was never subscribed to. (TYPE:'{type}').");
				} else
				{
					LogMessage(LogMessageType.Verbose, $"AppEventDistributor::Unsubscribe(ServiceEventType, Action) - " +
						$"No event handlers could be found for '{type}'. The event was never subscribed to.");
				}
			}
			catch (Exception ex)
			{
				// Suppress error, since it will prevent unsubscribes from continuing
				LogMessage(LogMessageType.Error, "AppEventDistributor::Unsubscribe(ServiceEventType, Action) - Exception caught", ex);
			}
		}
	}
}
