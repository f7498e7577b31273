/*
 * Totals of DNS blocks, built up one LiveBlockRecord at a time through AddBlockRecord.
 */
using System.Collections.Generic;

namespace Torvabex.DNS.Service.SDK.Model
{
    public class LiveBlockReport
    {
        public LiveBlockReport()
        {
        }

        /// <summary>
        /// Counts records, not blocks, and gives 0 if LiveBlocks was set to null.
        /// </summary>
        public int TotalDomainCount => LiveBlocks?.Count ?? 0;
        public int CurrentBlocks { get; set; }
        public int TotalBlocks { get; set; }

        public Dictionary<string, int> LatestBlockReasonCounts { get; set; } = new Dictionary<string, int>();

        public Dictionary<string, int> TotalBlockReasonCounts { get; set; } = new Dictionary<string, int>();

        public List<LiveBlockRecord> LiveBlocks { get; set; } = new List<LiveBlockRecord>();

        /// <summary>
        /// Adds the record's counts to the running totals and, when LastBlockReason is set, to that
        /// reason's buckets. Example: records ("ads", current 2, total 5) and ("ads", current 1,
        /// total 3) give LatestBlockReasonCounts["ads"] = 3 and TotalBlockReasonCounts["ads"] = 8.
        /// A record with no reason still adds to CurrentBlocks and TotalBlocks, so the buckets can
        /// sum to less than the totals.
        /// </summary>
        public void AddBlockRecord(LiveBlockRecord record)
        { 
            LiveBlocks.Add(record);
            CurrentBlocks += record.CurrentBlockCount;
            TotalBlocks += record.TotalBlockCount;

            if (!string.IsNullOrEmpty(record.LastBlockReason))
            {
                if(!LatestBlockReasonCounts.TryGetValue(record.LastBlockReason, out int reasonCount))
                {
                    LatestBlockReasonCounts.Add(record.LastBlockReason, 0);
                }
                LatestBlockReasonCounts[record.LastBlockReason] += record.CurrentBlockCount;
                if (!TotalBlockReasonCounts.TryGetValue(record.LastBlockReason, out int totalCount))
                {
                    TotalBlockReasonCounts.Add(record.LastBlockReason, 0);
                }
                TotalBlockReasonCounts[record.LastBlockReason] += record.TotalBlockCount;
            }
        }
    }
}
