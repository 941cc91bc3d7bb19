/*
 * Records a vaccine dose that is due, applied or both, plus species-level protocols for dose count
 * and spacing. A vaccination counts as applied only once AppliedOn is set. A protocol defaults to
 * one dose, a 21-day gap between doses and a 365-day repeat.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class Vaccination : TenantEntity
{
    public Guid AnimalId { get; set; }
    public Animal? Animal { get; set; }
    public string VaccineName { get; set; } = "";
    public DateOnly? AppliedOn { get; set; }
    public DateOnly? DueOn { get; set; }
    public bool IsApplied => AppliedOn != null;
    public string? LotNo { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? AppliedByUserId { get; set; }
    public string? Notes { get; set; }
}

public sealed class VaccineProtocol : TenantEntity
{
    public string Species { get; set; } = "";
    public string VaccineName { get; set; } = "";
    public int RepeatDays { get; set; } = 365;
    public int? FirstDoseAgeWeeks { get; set; }
    public int Doses { get; set; } = 1;
    public int DoseIntervalDays { get; set; } = 21;
}
