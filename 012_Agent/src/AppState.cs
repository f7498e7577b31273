/*
 * Lifecycle states of the app, which AppStateChangedEventData reports by name.
 */
namespace Agent
{
    public enum AppState
    {
        Unknown,
        Running,
        Initializing,
        Initialized,
        Starting,
        Started,
        Stopping,
        Stopped,
        Uninstalling,
        Error
    }
}
