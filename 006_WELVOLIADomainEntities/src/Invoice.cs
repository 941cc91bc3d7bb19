namespace WELVOLIA.Domain.Entities;

/// <summary>
/// A sale: its lines, and the payments taken against it.
/// </summary>
public sealed class Invoice : TenantEntity
{
    public Guid BranchId { get; set; }
    public string Number { get; set; } = "";
    public Guid? OwnerId { get; set; }
    public Owner? Owner { get; set; }
    public Guid? AnimalId { get; set; }
    public Guid? ExaminationId { get; set; }
    public string CustomerName { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Total { get; set; }
    public DateTime IssuedAtUtc { get; set; } = DateTime.UtcNow;

    public List<InvoiceLine> Lines { get; set; } = new();
    public List<Payment> Payments { get; set; } = new();
}

/// <summary>
/// An expense; saving one writes its cash entry out of RegisterId (or the cash register).
/// </summary>
public sealed class Expense : TenantEntity
{
    public Guid BranchId { get; set; }
    public DateOnly SpentOn { get; set; }
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
    public Guid? RegisterId { get; set; }
}

/// <summary>
/// A lab device's ingest key: only its SHA-256 and first characters are kept; archived, not deleted.
/// </summary>
public sealed class LabIngestKey : TenantEntity
{
    public string Name { get; set; } = "";
    public string KeyHash { get; set; } = "";
    public string Prefix { get; set; } = "";
    public DateTime? LastUsedAtUtc { get; set; }
}

/// <summary>
/// One measured value of a lab panel.
/// </summary>
public sealed class LabValue
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LabResultId { get; set; }
    public string Name { get; set; } = "";
    public string? Unit { get; set; }
    public decimal? Value { get; set; }
    public string? Text { get; set; }
    public decimal? RefLow { get; set; }
    public decimal? RefHigh { get; set; }
    public int Order { get; set; }
}

/// <summary>
/// A service charged in an examination; ProductId points at the service product when it has one.
/// </summary>
public sealed class ExamService
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ExaminationId { get; set; }
    public Guid? ProductId { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
}
