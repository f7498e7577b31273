/*
 * Publish/subscribe hub for service commands keyed by ServiceCommandId. It offers whole-subscriber
 * or per-id callbacks, and FireCommand takes an id alone, an id with a parameter, or a built
 * command.
 */
using System;

using Agent.ServiceCommands.Commands;

namespace Agent.ServiceCommands
{
    public interface IServiceCommandDistributor
    {
        void Subscribe(IServiceCommandSubscriber subscriber);

        void Subscribe(ServiceCommandId id, Action<object, ServiceCommand> action);

        void Unsubscribe(IServiceCommandSubscriber subscriber);

        void Unsubscribe(ServiceCommandId id, Action<object, ServiceCommand> action);

        void FireCommand(object sender, ServiceCommandId commandId);

        void FireCommand<TYPE>(object sender, ServiceCommandId commandId, TYPE param);

        void FireCommand(object sender, ServiceCommand t);
    }
}
