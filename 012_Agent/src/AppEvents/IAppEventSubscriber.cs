/*
 * Callback target that receives the sender and each event routed to it.
 */
namespace Agent.AppEvents
{
    public interface IAppEventSubscriber
    {
        void OnAppEvent(object sender, IAppEvent appEvent);
    }
}
