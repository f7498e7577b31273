using System.ComponentModel;

namespace Agent.WebMessaging.Messages.MessagePayloads
{
    /// <summary>
    /// Controls how long an ExPop stays on screen: only Information closes by itself.
    /// </summary>
    public enum PopUpSeverity
    {
        /// <summary>
        /// ExPop will be shown as a normal pop, and will stay on screen for 15 seconds
        /// </summary>
        Information,

        /// <summary>
        /// ExPop will be shown as a "Warning", and will stay on screen until dismissed or a button is pressed
        /// </summary>
        Warning,

        /// <summary>
        /// ExPop will be shown as a "Critical", and will stay on screen until dismissed or a button is pressed
        /// </summary>
        Critical,

        /// <summary>
        /// ExPop will be shown as a normal pop, and will stay on screen until dismissed or a button is pressed.
        /// This <see cref="PopUpSeverity"/> should be used in most cases, in specific cases such as account initialization.
        /// </summary>
        OneTime
    }

    /// <summary>
    /// Tells Elsavex whether to use License information.
    /// </summary>
    public enum PopUpRequiredLicenseState
    {
        /// <summary>
        /// This parameter doesn't matter for this popup.
        /// </summary>
        Both,

        /// <summary>
        /// This popup should only show if not licensed.
        /// </summary>
        Unlicensed,

        /// <summary>
        /// This popup should only show if licensed.
        /// </summary>
        Licensed
    }
}
