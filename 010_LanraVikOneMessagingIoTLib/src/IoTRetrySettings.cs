/*
 * Plain settings for a retry count, three backoff intervals and an operation timeout, with no
 * behaviour.
 */
using System;

namespace LanraVik.One.Messaging.IoTLib
{
    public class IoTRetrySettings
    {
        public int RetryCount { get; set; }
        public TimeSpan MinBackoff { get; set; }
        public TimeSpan MaxBackoff { get; set; }
        public TimeSpan DeltaBackoff { get; set; }
        public TimeSpan OperationTimeout { get; set; }
    }
}
