/*
 * Pairs found deceptor targets with deceptive browser-extension scan items and reports their
 * counts.
 */
using Torvabex.Client.Scans.BrowserExtensions;
using Torvabex.Client.Scans.Model.Deceptors;

namespace Agent.Deceptors;

public class FoundDeceptors
{
    public List<DeceptorTarget> DeceptorTargets { get; set; }
    public List<DeceptorExtensionScanItem> BrowserExtensionDeceptors { get; set; }

    /// <summary>
    /// Null lists count as zero, so the totals work before either list is set.
    /// </summary>
    public int NumberDeceptorTargets => DeceptorTargets?.Count ?? 0;
    public int NumberExtensionDeceptors => BrowserExtensionDeceptors?.Count ?? 0;
    public int TotalDeceptors => NumberDeceptorTargets + NumberExtensionDeceptors;
}
