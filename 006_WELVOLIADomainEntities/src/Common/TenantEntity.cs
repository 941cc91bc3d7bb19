namespace WELVOLIA.Domain.Common;

/// <summary>
/// Base of every per-clinic row: AppDbContext gives each subtype the tenant and archive filters,
/// Version as the concurrency token and an index on TenantId.
/// </summary>
public abstract class TenantEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public bool IsArchived { get; set; }
    public long Version { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
