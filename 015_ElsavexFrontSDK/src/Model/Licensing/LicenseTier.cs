/*
 * License tier with seat count and feature flags. FeatureFlags is read by the tolerant converter,
 * whose constructor receives None. Unrecognised names in the list therefore add nothing.
 */
using Elsavex.Front.SDK.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;

namespace Elsavex.Front.SDK.Model.Licensing;

public class LicenseTier
{
	public int ID { get; set; }
	public string Name { get; set; } = default!;
	public string Description { get; set; } = default!;
	public int ProductRatePlanID { get; set; }
	public int SeatCount { get; set; }
	public DateTime Timestamp { get; set; }
	[JsonConverter(typeof(TolerantStringFlagsEnumConverter<LicenseTierFeatures>), LicenseTierFeatures.None)]
	public LicenseTierFeatures? FeatureFlags { get; set; }
}
