/*
 * Describes one application event that EventService.PostAppEvent sends as a POST body: install and
 * notification state, identity and license fields, the event name with free-form data, and
 * optional install and browser extension details.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Elsavex.Front.SDK.Model
{
    public class ApplicationEvent
    {
        public int ProductID { get; set; }
        public DateTime? InstallDateUtc { get; set; }
        public DateTime? LastNotificationDateUtc { get; set; }
        public DateTime? LastStatusCheckUTC { get; set; }
        public NotificationSettings NotificationSettings { get; set; }
        public long CurrentDailyNotificationCount { get; set; }


        public string InstanceID { get; set; }
        public string EventName { get; set; }
        /// <summary>
        /// Any JSON value can be carried here, so this class does not fix the shape of the event's
        /// payload.
        /// </summary>
        public JToken EventData { get; set; }
        public string RegistrationKey { get; set; }

        public string UUID { get; set; }
        public string MachineID { get; set; }
        /// <summary>
        /// A DateTimeOffset keeps the UTC offset with the time, unlike the nullable DateTime fields
        /// above.
        /// </summary>
        public DateTimeOffset EventTimestamp { get; set; }
        public string LicenseStatus { get; set; }
        public string LicenseTier { get; set; }
        public string LicenseFeatures { get; set; }
        public string AppVersion { get; set; }
        public string IP { get; set; }
        public string ChannelID { get; set; }
        public string Culture { get; set; }
        public string UICulture { get; set; }

        /// <summary>
        /// Left null unless set; its own UUID and license fields are kept apart from the event's
        /// top-level ones.
        /// </summary>
        public MeltaTiaInstallData MeltaTiaInstallData { get; set; }

        // Chrome extension data.
        public ExtensionInfo ChromeExtension { get; set; }

        // Edge extension data.
        public ExtensionInfo EdgeExtension { get; set; }
    }
}
