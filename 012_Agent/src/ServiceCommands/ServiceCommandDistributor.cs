using Torvabex.Client.Common;
using Agent.ServiceCommands.Commands;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using Torvabex.Client.Common.Logging;
using Agent.Controllers;

namespace Agent.ServiceCommands
{
    /// <summary>
    /// Distribute commands to ServiceCommandListeners.  Consumers
    /// may also subscribe to an IServiceCommandSubscriber directly
    /// without any filtering of command type.  
    /// 
    /// Fire a Service Command to broadcast a command to listeners.
    /// </summary>
    public class ServiceCommandDistributor <ENVIRONMENT> : MessageLogSource, IServiceCommandDistributor
    {
        /*
         * Subscribers which receive every command regardless
         * of its type
         */
        private SynchronizedCollection<IServiceCommandSubscriber>
            _subscribers = new();
        /// <summary>
        /// Handlers registered per command type
        /// </summary>
        private ConcurrentDictionary<ServiceCommandId, 
            SynchronizedCollection<Action<object, ServiceCommand>>>
            _handlers = new ConcurrentDictionary<ServiceCommandId, 
                SynchronizedCollection<Action<object,ServiceCommand>>>();

        /// <summary>
        /// Create a new distributor and initialize the Service Command Listener
        /// system.  This will create a ServiceCommandListener for each 
        /// type of command that may be fired by this distributor.  The
        /// <see cref="ServiceCommandListener{ENVIRONMENT}"/> provides the 
        /// initialization code to insert the ServiceCommandListeners into
        /// the subscriber list, and actions are invoked per the commands
        /// the Service Command Listener has registered to subscribe to.
        /// 
        /// Generally, a service command is fired by calling FireCommand(...)
        /// on the command distributor interface.
        /// </summary>
        /// <param name="environment"></param>
        /// <param name="log"></param>
        public ServiceCommandDistributor(ENVIRONMENT environment, IMessageLog log) : base(log)
        {
            // Listener instances are created and subscribed here, so any listener whose factory
            // was added after this call never receives commands from this distributor.
            ServiceCommandListener<ENVIRONMENT>.Initialize (environment, this, log);
        }

        /// <summary>
        /// Fire a command which does not take any command arguments.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="commandId"></param>
        public void FireCommand(object sender, ServiceCommandId commandId)
        {
            FireCommand(sender, new ServiceCommand(commandId));
        }

        /// <summary>
        /// Fire a command with a known argument type
        /// </summary>
        /// <typeparam name="TYPE"></typeparam>
        /// <param name="sender"></param>
        /// <param name="commandId"></param>
        /// <param name="param"></param>
        public void FireCommand<TYPE>(object sender, ServiceCommandId commandId, TYPE param)
        {
            FireCommand(sender, new ServiceCommand<TYPE>(commandId, param));
        }

        /// <summary>
        /// Fire a command which takes a command argument
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="command"></param>
        public void FireCommand(object sender, ServiceCommand command) 
        {
            // Fire the action in a try so if something throws, all actions
            // will have a chance to get the message.
            try
            {
                // Fire commands to the direct action handlers.  The ServiceCommandListenerManagers
                // subscribe to these commands, but it is uninteresting to those consumers.
                if (_handlers.TryGetValue(command.CommandId, out var handlerList))
                {
                    // Enumerating a SynchronizedCollection while another thread subscribes can
                    // throw; the outer catch then stops delivery to the remaining subscribers for
                    // this command.
                    foreach (var action in handlerList)
                    {
                        try
                        {
                            // Type-specific handlers always run before the catch-all subscribers,
                            // and all of them run on the firing thread.
                            action(sender, command);
                        } catch (Exception ex)
                        {
                            // A throwing handler is logged and skipped so the rest of the list
                            // still receives the command.
                            LogMessage(LogMessageType.Error, 
                                $"ServiceCommandDistributor::FireCommand() - Exception " +
                                $"caught while firing event {command.CommandId}. Continuing...", ex);
                        }
                    }
                }

                // Fire commands to the subscribers
                foreach (var sub in _subscribers)
                {
                    try
                    {
                        // Subscribers get every command id, so each must ignore ids it does not
                        // handle.
                        sub.OnServiceCommand(sender, command);
                    } catch (Exception ex)
                    {
                        LogMessage(LogMessageType.Error, 
                            $"ServiceCommandDistributor::FireCommand() - Exception " +
                            $"caught firing event {command.CommandId} to subscribers.", ex);
                    }
                }
            } 
            catch (Exception exOuter)
            {
                LogMessage(LogMessageType.Error, $"ServiceCommandDistributor::FireCommand() - " +
                    $"Error sending event", exOuter);
            }
        }

        public void Subscribe(IServiceCommandSubscriber subscriber)
        {
            // Duplicates are not checked; subscribing the same instance twice delivers each
            // command to it twice.
            _subscribers.Add(subscriber);
        }

        /// <summary>
        /// The same action may be added more than once for an id and will then run once per
        /// registration.
        /// </summary>
        public void Subscribe(ServiceCommandId id, Action<object, ServiceCommand> action)
        {
            try
            {
                // Retrieve the entry from the dictionary, otherwise add a new one
                SynchronizedCollection<Action<object, ServiceCommand>> handlerList = 
                    _handlers.GetOrAdd(id, new SynchronizedCollection<Action<object, ServiceCommand>>());

                handlerList.Add(action);
            } catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, 
                    $"Exception caught in ServiceCommandDistributor::Subscribe(ServiceCommandId, Action<>)", ex);
            }
        }

        public void Unsubscribe(IServiceCommandSubscriber subscriber)
        {
            try
            {
                // Remove takes out one occurrence only, so a twice-subscribed instance needs two
                // calls.
                if (!_subscribers.Remove(subscriber))
                    LogMessage(LogMessageType.Warning, 
                        $"Subscriber not found in ServiceCommandDistributor::Unsubscribe(IServiceCommandSubscriber)");
            } catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, 
                    $"Exception caught in ServiceCommandDistributor::Unsubscribe(IServiceCommandSubscriber)", ex);
            }
        }

        public void Unsubscribe(ServiceCommandId id, Action<object, ServiceCommand> action)
        {
            try
            {
                if (_handlers.TryGetValue(id, out var handlerList))
                {
                    // Delegate equality applies, so unsubscribing needs the same target and method
                    // as was subscribed; an equal lambda created elsewhere does not match.
                    if (!handlerList.Remove(action))
                        // Not an error exactly
                        LogMessage(LogMessageType.Warning, 
                            $"ServiceCommandDistributor::Unsubscribe(ServiceCommandId, Action) - " +
                            $"The command handler being unsubscribed was never subscribed to. (TYPE:'{id}').");
                } else
                {
                    // The empty list left after the last handler is removed stays in the
                    // dictionary, so this branch only fires for ids never subscribed.
                    LogMessage(LogMessageType.Warning,
                        $"ServiceCommandDistributor::Unsubscribe(ServiceCommandId, Action) - " +
                        $"No command handlers could be found for '{id}'. The command was never subscribed to.");
                }
            } catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    $"ServiceCommandDistributor::Unsubscribe(ServiceCommandId, Action) - Exception caught", ex);
            }

        }
    }
}
