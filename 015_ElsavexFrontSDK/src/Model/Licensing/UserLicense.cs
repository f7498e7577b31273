/*
 * License state returned by a check: validity, seat usage, expiry times and tier. ActivationStatus
 * is read and written as its name string.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Elsavex.Front.SDK.Model.Licensing;

public class UserLicense
{
    public bool IsValid { get; set; }
    public DateTime LicenseExpirationUTC { get; set; }
    public DateTime DunningLicenseExpirationUTC { get; set; }
    public int LicenseCount { get; set; }
    public int LicensesUsed { get; set; }
    public int? ProductID { get; set; }
    public Guid RegistrationKey { get; set; }    
    [JsonConverter(typeof(StringEnumConverter))]
    public ActivationStatus ActivationStatus { get; set; }
    public LicenseTier? LicenseTier { get; set; }

    /// <summary>
    /// Compares against the current UTC time, so the result changes as time passes. An expiry equal
    /// to now counts as not yet expired.
    /// </summary>
    public bool IsLicenseExpired() => LicenseExpirationUTC < DateTime.UtcNow;
    public bool IsDunningLicenseExpired() => DunningLicenseExpirationUTC < DateTime.UtcNow;
}
