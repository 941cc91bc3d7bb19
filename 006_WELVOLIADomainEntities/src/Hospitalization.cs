/*
 * Tracks an inpatient stay from admission to discharge, with a daily fee, a cage and an optional
 * invoice link, plus timed observation notes and scheduled care tasks. DischargedAtUtc stays null
 * until discharge.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class Hospitalization : TenantEntity
{
    public Guid BranchId { get; set; }
    public Guid AnimalId { get; set; }
    public Animal? Animal { get; set; }
    public string VetName { get; set; } = "";

    public DateTime AdmittedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? DischargedAtUtc { get; set; }
    public decimal DailyFee { get; set; }
    public string Reason { get; set; } = "";
    public string Cage { get; set; } = "";
    public string? StatusBefore { get; set; }
    public string? DischargeNote { get; set; }
    public Guid? InvoiceId { get; set; }

    public List<HospitalNote> Notes { get; set; } = new();
    public List<HospitalTask> Tasks { get; set; } = new();
}

public sealed class HospitalNote
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid HospitalizationId { get; set; }
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public string ByName { get; set; } = "";

    public decimal? TemperatureC { get; set; }
    public int? PulsePerMin { get; set; }
    public int? RespirationPerMin { get; set; }
    public decimal? WeightKg { get; set; }
    public string? Appetite { get; set; }
    public string? Note { get; set; }
}

public sealed class HospitalTask
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid HospitalizationId { get; set; }
    public string Title { get; set; } = "";
    public DateTime DueAtUtc { get; set; }
    /// <summary>
    /// A task counts as done once DoneAtUtc is set, and DoneByName records who did it.
    /// </summary>
    public DateTime? DoneAtUtc { get; set; }
    public string? DoneByName { get; set; }
    public string? Note { get; set; }
    public Guid? ProductId { get; set; }
    public decimal? Quantity { get; set; }
    /// <summary>
    /// Records, apart from DoneAtUtc, whether stock for ProductId and Quantity has already been
    /// deducted.
    /// </summary>
    public bool StockDeducted { get; set; }
    /// <summary>
    /// Nullable timestamp for when an alert was raised for this task.
    /// </summary>
    public DateTime? AlertedAtUtc { get; set; }
}
