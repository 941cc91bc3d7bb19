/*
 * Holds an incoming external lab result until staff act on it. An item starts Pending, with its
 * values kept as a JSON string that defaults to an empty array. SuggestedAnimalId and MatchNote
 * hold a proposed match, while AnimalId, LabResultId, HandledBy and HandledAtUtc record the
 * outcome once the item is filed or rejected.
 */
namespace WELVOLIA.Domain.Entities;

public static class LabInboxStatus
{
    public const string Pending = "Bekliyor";
    public const string Filed = "Dosyaya işlendi";
    public const string Rejected = "Reddedildi";
    public static readonly string[] All = { Pending, Filed, Rejected };
}

public sealed class LabInboxItem : TenantEntity
{
    public string Source { get; set; } = "";
    public string ExternalId { get; set; } = "";
    public string PatientName { get; set; } = "";
    public string? PatientCode { get; set; } = "";
    public DateOnly TakenOn { get; set; }
    public string OwnerName { get; set; } = "";
    public string Species { get; set; } = "";
    public string Panel { get; set; } = "";
    public string? Notes { get; set; }
    public string ValuesJson { get; set; } = "[]";

    public Guid? SuggestedAnimalId { get; set; }
    public string? MatchNote { get; set; }

    public string Status { get; set; } = LabInboxStatus.Pending;

    public Guid? AnimalId { get; set; }
    public Guid? LabResultId { get; set; }
    public string? HandledBy { get; set; }
    public DateTime? HandledAtUtc { get; set; }
}
