/*
 * Read-only description of the running install and machine. Only LicenseTier and LicenseFeatures
 * are declared nullable; implementers are expected to return non-null values for the other
 * strings.
 */
namespace Elsavex.Front.SDK.Init
{
    public interface IEnvironmentInfo
    {
        string UUID { get; }
        string Registration { get; }
        string MachineID { get; }
        string Culture { get; }
        string InstalledCulture { get; }
        string AppVersion { get; }
        string OS { get; }
        string MachineDisplayName { get; }
        int ProductId { get; }
        string LicenseStatus { get; }
        string? LicenseTier { get; }
        string? LicenseFeatures { get; }
        string ChannelID { get; }


    }
}
