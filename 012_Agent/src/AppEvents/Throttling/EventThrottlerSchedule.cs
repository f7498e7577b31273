/*
 * Holds optional activation and deactivation delays and a list of throttle policies. ToString
 * renders them as a multi-line description, one policy per line using each policy's own ToString.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Elsavex.Front.SDK.Model;

namespace Agent.AppEvents.Throttling
{
    public class EventThrottlerSchedule
    {
        public TimeSpan? ActivateAfter { get; set; }
        public TimeSpan? DeactivateAfter { get; set; }
        public List<EventThrottlePolicy> ThrottleActions { get; set; }

        public override string ToString()
        {
            return $"\nThrottler setting:\n" +
                $" activate after: {ActivateAfter}\n" +
                $" deactivate after: {DeactivateAfter}\n" +
                $" throttle policies: [\n{string.Join("\n", ThrottleActions.Select(a => a.ToString()).ToArray())}";
        }
            
    }
}
