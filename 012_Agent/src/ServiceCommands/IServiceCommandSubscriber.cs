/*
 * Callback target that receives the sender and each service command routed to it.
 */
using Agent.ServiceCommands.Commands;

namespace Agent.ServiceCommands
{
    public interface IServiceCommandSubscriber
    {
        void OnServiceCommand(object sender, ServiceCommand command);
    }
}
