/*
 * Records why a scan ran, a new GUID as local id, start and stop times, the duration between them
 * and a cancel flag. The reason is stored as text, and the string constructor rejects text that
 * does not parse as a ScanReason.
 */
using Torvabex.Client.Scans.Helpers;
using System;

namespace Torvabex.Client.Scans.Model
{
    /// <summary>
    /// Represents scan information
    /// </summary>
    public class ScanInfo : IScanInfo
    {
        public string ScanReason { get; set; }
        public string LocalId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime StopTime { get; set; }
        public TimeSpan Duration { get; set; }
        public bool WasCancelled { get; set; }

        public ScanInfo()
        {
            ScanReason = $"{Helpers.ScanReason.Undefined}";
            LocalId = Guid.NewGuid().ToString();
            StartTime = DateTime.MinValue;
            StopTime = DateTime.MinValue;
            // MinValue marks unset times, so a default Duration is negative, not zero.
            Duration = TimeSpan.MinValue;
        }

        public ScanInfo( ScanReason reason, DateTime startTime, DateTime stopTime )
        {
            ScanReason = reason.ToString();
            LocalId = Guid.NewGuid().ToString();
            StartTime = startTime;
            StopTime = stopTime;
            // Computed once and not updated if the times change later. Example: 10:00:00 to
            // 10:02:30 gives 00:02:30.
            Duration = StopTime - StartTime;
        }

        public ScanInfo( string reason, DateTime startTime, DateTime stopTime )
        {
            // TryParse is case-sensitive here and accepts numeric strings, so "3" passes but a
            // lowercase member name or null throws. The text is then stored exactly as given.
            if( !Enum.TryParse( typeof( ScanReason ), reason, out _ ) )
            {
                throw new ArgumentException( $"The value '{reason}' is not a valid scan reason." );

            }
            ScanReason = reason.ToString();
            LocalId = Guid.NewGuid().ToString();
            StartTime = startTime;
            StopTime = stopTime;
            Duration = StopTime - StartTime;
        }

    }
}
