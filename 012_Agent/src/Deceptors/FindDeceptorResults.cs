/*
 * Gathers the outcome of a deceptor lookup for one target: the target info, a scan match, and
 * matching deceptors with their match flags. A new instance starts with an empty deceptor list and
 * UsingExtendedMatch set to true.
 */
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Scans.Model.Deceptors;

namespace Agent.Deceptors;

public class FindDeceptorResults
{
    public FindDeceptorResults()
    {
        DsoDeceptors = new List<DsoDeceptor>();
        UsingExtendedMatch = true;
    }

    public string AppEsteemMD5Source { get; set; }
    public bool UsingExtendedMatch { get; set; }
    public DeceptorTargetInfo TargetInfo { get; set; }
    public DeceptorTarget DeceptorScanMatch { get; set; }
    public List<DsoDeceptor> DsoDeceptors { get; set; }
    public bool DsoExtendedMatch { get; set; }
}
