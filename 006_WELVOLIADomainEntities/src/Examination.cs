/*
 * Captures one clinical examination of an animal: vital signs, complaint and diagnosis text, a
 * follow-up date and an optional invoice link, plus child lists of findings, prescription lines
 * and services. Completion is tracked only through CompletedAtUtc, so an open exam has it null.
 * The child ExamFinding and PrescriptionItem types create their own Guid when built and point back
 * to their exam through ExaminationId.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class Examination : TenantEntity
{
    public Guid BranchId { get; set; }
    public Guid AnimalId { get; set; }
    public Animal? Animal { get; set; }
    public Guid VetUserId { get; set; }
    public string VetName { get; set; } = "";
    public Guid? AppointmentId { get; set; }

    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAtUtc { get; set; }
    /// <summary>
    /// Derived from CompletedAtUtc, so setting that timestamp is what marks the exam complete.
    /// </summary>
    public bool IsCompleted => CompletedAtUtc != null;

    public decimal? TemperatureC { get; set; }
    public int? PulsePerMin { get; set; }
    public int? RespirationPerMin { get; set; }
    public decimal? CapillaryRefillSec { get; set; }
    public decimal? WeightKg { get; set; }
    public int? BodyConditionScore { get; set; }

    public string Complaint { get; set; } = "";
    public string Symptoms { get; set; } = "";
    public string SymptomDuration { get; set; } = "";
    public string Diagnoses { get; set; } = "";
    public string DiagnosisCertainty { get; set; } = "Ön tanı";
    public string? Notes { get; set; }

    public DateOnly? FollowUpOn { get; set; }
    public Guid? InvoiceId { get; set; }

    public List<ExamFinding> Findings { get; set; } = new();
    public List<PrescriptionItem> Prescription { get; set; } = new();
    public List<ExamService> Services { get; set; } = new();
}

public sealed class ExamFinding
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ExaminationId { get; set; }
    public string System { get; set; } = "";
    public bool Normal { get; set; }
    public string? Note { get; set; }
}

public sealed class PrescriptionItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ExaminationId { get; set; }
    public string Name { get; set; } = "";
    public string Dose { get; set; } = "";
    public string Duration { get; set; } = "";
    public string? DrugGroup { get; set; }
    /// <summary>
    /// Optional link to a product, kept alongside the free-text Name and Dose stored on the line
    /// itself.
    /// </summary>
    public Guid? ProductId { get; set; }
}
