/*
 * Account record with identity and audit fields. Non-nullable strings start as null until
 * assigned, while PhoneNumber, UpdateDate and UpdatedBy are optional.
 */
namespace Elsavex.Front.SDK.Model.Licensing;

public class UserAccount
{
    public int ID { get; set; }
    public Guid RegistrationKey { get; set; }
    public string FirstName { get; set; } = default!;
    public string LastName { get; set; } = default!;
    public string Email { get; set; } = default!;
    public string? PhoneNumber { get; set; }
    public bool Enabled { get; set; }
    public string IdentityID { get; set; } = default!;
    public string Attributes { get; set; } = default!;
    public DateTime Timestamp { get; set; }
    public string InsertedBy { get; set; } = default!;
    public DateTime? UpdateDate { get; set; }
    public string? UpdatedBy { get; set; }
}
