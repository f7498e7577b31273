/*
 * License check result. The license, the reason and the error are all optional.
 */
using System.Text.Json.Serialization;

namespace Elsavex.Front.SDK.Model.Licensing;

public class CheckLicenseResponse
{
	public UserLicense? UserLicense { get; set; }
	public string? Reason { get; set; }
	public string? Error { get; set; }
}
