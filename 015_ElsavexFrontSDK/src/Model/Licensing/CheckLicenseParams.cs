/*
 * Request body for a license check, carrying a single token string.
 */
using System.Text.Json.Serialization;

namespace Elsavex.Front.SDK.Model.Licensing;

public class CheckLicenseParams
{
	public string Token { get; set; } = default!;
}
