/*
 * Holds an animal owner's contact and identity details, KVKK consent time, messaging-consent flag
 * and owned animals. Phone and Email feed IysSource.Recipient.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class Owner : TenantEntity
{
    public string FullName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? NationalId { get; set; }
    public string? Notes { get; set; }
    public DateTime? KvkkConsentAtUtc { get; set; }
    public bool MessagingConsent { get; set; }
    public string? Tags { get; set; }

    public List<Animal> Animals { get; set; } = new();
}
