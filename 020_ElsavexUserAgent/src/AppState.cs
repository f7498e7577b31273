namespace Elsavex.UserAgent
{
    /// <summary>
    /// Application states.
    /// </summary>
    public enum AppState
    {
        /// <summary>
        /// The state is not known.
        /// </summary>
        Unknown,

        /// <summary>
        /// The app is running and initialized.
        /// </summary>
        Running,

        /// <summary>
        /// The app is initializing.
        /// </summary>
        Initializing,

        /// <summary>
        /// The app is initialized and ready to run.
        /// </summary>
        Initialized,

        /// <summary>
        /// The app is starting.
        /// </summary>
        Starting,

        /// <summary>
        /// The app is started/running.
        /// </summary>
        Started,

        /// <summary>
        /// The app is stopping.
        /// </summary>
        Stopping,

        /// <summary>
        /// The app is stopped.
        /// </summary>
        Stopped,

        /// <summary>
        /// The app is uninstalling.
        /// </summary>
        Uninstalling,

        /// <summary>
        /// An error has occurred while running the app.
        /// </summary>
        Error
    }
}
