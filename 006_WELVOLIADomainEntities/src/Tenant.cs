namespace WELVOLIA.Domain.Entities;

/// <summary>
/// One clinic (the tenant) of this install; not a TenantEntity, so it is read without a session.
/// </summary>
public sealed class Tenant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A staff account; Role holds one of <see cref="Roles"/>.
/// </summary>
public sealed class AppUser : TenantEntity
{
    public Guid BranchId { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Initials { get; set; } = "";
    public string Role { get; set; } = Roles.Reception;
    public bool IsActive { get; set; } = true;
    public string PasswordHash { get; set; } = "";
    public int FailedLogins { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
    public DateTime? LastLoginUtc { get; set; }
}

/// <summary>
/// Audit line; filtered by tenant only, so archived lines stay visible. The identity Id orders
/// the lines newest first.
/// </summary>
public sealed class AuditEntry
{
    public long Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public string Action { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string Summary { get; set; } = "";
}

/// <summary>
/// A remembered device: only the SHA-256 of its token is stored.
/// </summary>
public sealed class TrustedDevice : TenantEntity
{
    public Guid UserId { get; set; }
    public string TokenHash { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public DateTime? LastUsedUtc { get; set; }
    public DateTime? RevokedUtc { get; set; }
}

/// <summary>
/// A computer that uses this install's licence seats; install-wide, not per clinic.
/// </summary>
public sealed class LicensedDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime FirstSeenUtc { get; set; } = DateTime.UtcNow;
    public DateTime? LastSeenUtc { get; set; }
    public DateTime? RemovedUtc { get; set; }
}

/// <summary>
/// The owner's portal link: Key is the secret part of the public pet page address.
/// </summary>
public sealed class OwnerPortalLink : TenantEntity
{
    public Guid OwnerId { get; set; }
    public string Key { get; set; } = "";
    public DateTime? LastSeenUtc { get; set; }
}
