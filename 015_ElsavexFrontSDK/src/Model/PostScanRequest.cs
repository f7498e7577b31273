/*
 * Carries scan data and its summary as untyped JSON objects, both optional.
 */
using Newtonsoft.Json.Linq;

namespace Elsavex.Front.SDK.Model;

public class PostScanRequest
{
	public JObject? Scan { get; set; }

	public JObject? ScanSummary { get; set; }
}
