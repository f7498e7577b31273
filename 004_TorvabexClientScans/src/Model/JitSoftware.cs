using System.Collections.Generic;

namespace Torvabex.Client.Scans.Model
{
    /// <summary>
    /// Has no members, so it serializes as an empty object.
    /// </summary>
    public class JitSoftware { }


    /// <summary>
    /// The message payload for a completed software scan
    /// </summary>
    public class SoftwareScanCompleteMessagePayload : MeltaTiaServiceMessagePayload
    {
        public List<JitSoftware> JitTriggers { get; set; }
    }
}
