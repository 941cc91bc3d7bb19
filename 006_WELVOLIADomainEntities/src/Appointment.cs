/*
 * Models a scheduled visit and the fixed set of status strings it can carry. An appointment may
 * exist without a linked animal; DisplayName and OwnerName then hold the names as plain text.
 */
namespace WELVOLIA.Domain.Entities;

public static class AppointmentStatus
{
    public const string Planned = "Planlandı";
    public const string AwaitingApproval = "Onay bekliyor";
    public const string Waiting = "Bekliyor";
    public const string InExam = "Muayenede";
    public const string Done = "Tamamlandı";
    public const string NoShow = "Gelmedi";
    public const string Cancelled = "İptal";

    public static readonly string[] All = { Planned, AwaitingApproval, Waiting, InExam, Done, NoShow, Cancelled };
    /// <summary>
    /// A subset of All that groups the two statuses treated as inactive.
    /// </summary>
    public static readonly string[] Inactive = { Cancelled, NoShow };
}

public sealed class Appointment : TenantEntity
{
    public Guid BranchId { get; set; }
    public string DisplayName { get; set; } = "";
    public string OwnerName { get; set; } = "";
    public Guid? AnimalId { get; set; }
    public Animal? Animal { get; set; }

    public DateTime StartUtc { get; set; }
    public int DurationMinutes { get; set; } = 30;
    /// <summary>
    /// Worked out from StartUtc and DurationMinutes rather than stored: a 09:00 start with the
    /// default 30 minutes ends at 09:30.
    /// </summary>
    public DateTime EndUtc => StartUtc.AddMinutes(DurationMinutes);
    public string Type { get; set; } = "Muayene";
    public string Reason { get; set; } = "";
    public string Status { get; set; } = AppointmentStatus.Planned;
    public int Resource { get; set; }
    public Guid? VetUserId { get; set; }
    public string? Notes { get; set; }
    public string? ContactPhone { get; set; }
    public string? Source { get; set; }
}
