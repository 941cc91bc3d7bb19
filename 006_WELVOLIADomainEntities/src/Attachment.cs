/*
 * Records a file attached to an animal, optionally tied to one examination. FileName keeps the
 * uploaded name, and StoredName is a separate field for the stored copy.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class Attachment : TenantEntity
{
    public Guid AnimalId { get; set; }
    public Guid? ExaminationId { get; set; }
    public string Kind { get; set; } = "Belge";
    public string FileName { get; set; } = "";
    public string StoredName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long Size { get; set; }
    public string? Note { get; set; }
    public string UploadedByName { get; set; } = "";
}
