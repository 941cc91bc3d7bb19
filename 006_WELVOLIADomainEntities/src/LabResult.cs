/*
 * A lab panel result for one animal on a given day, optionally tied to an examination and an
 * attachment, with its measured values in Values.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class LabResult : TenantEntity
{
    public Guid AnimalId { get; set; }
    public string Panel { get; set; } = "";
    public string EnteredByName { get; set; } = "";
    public DateOnly TakenOn { get; set; }
    public Guid? ExaminationId { get; set; }
    public Guid? AttachmentId { get; set; }
    public string? Notes { get; set; }

    public List<LabValue> Values { get; set; } = new();
}
