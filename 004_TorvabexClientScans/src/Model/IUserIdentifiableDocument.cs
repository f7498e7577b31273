
/*
 * Extends the stored document contract with fields that identify a user: registration key, UUID,
 * culture, app version and IP.
 */
namespace Torvabex.Client.Scans.Model
{
    public interface IUserIdentifiableDocument:IAzureDocument
    {
        string RegistrationKey { get; set; }
        string UUID { get; set; }
        string DHQCulture { get; set; }
        string AppVersion { get; set; }
        string IP { get; set; }
    }
}
