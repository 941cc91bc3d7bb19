/*
 * Describes a patient animal and its weight history as plain data with no behaviour. Each Animal
 * belongs to a branch and an owner, and keeps child lists of WeightRecord and Vaccination entries.
 * WeightKg on the animal is a single nullable value, held apart from the dated WeightRecord rows.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class Animal : TenantEntity
{
    public Guid BranchId { get; set; }
    public Guid OwnerId { get; set; }
    public Owner? Owner { get; set; }

    public string Name { get; set; } = "";
    public string Species { get; set; } = "";
    public string? Breed { get; set; }
    public string? Color { get; set; }
    public string Sex { get; set; } = "";
    public bool Neutered { get; set; }
    public DateOnly? BirthDate { get; set; }
    public string IdentifierType { get; set; } = "Mikroçip";
    public string? IdentifierNo { get; set; }
    public string? Alert { get; set; }
    public string Status { get; set; } = "Sağlıklı";
    public decimal? WeightKg { get; set; }
    public string? PhotoKey { get; set; }
    public string Tone { get; set; } = "teal";
    public DateTime? LastVisitUtc { get; set; }

    /// <summary>
    /// Starts as an empty list so callers can add entries without a null check.
    /// </summary>
    public List<WeightRecord> Weights { get; set; } = new();
    public List<Vaccination> Vaccinations { get; set; } = new();
}

public sealed class WeightRecord : TenantEntity
{
    public Guid AnimalId { get; set; }
    public DateOnly MeasuredOn { get; set; }
    public decimal WeightKg { get; set; }
}
