/*
 * Exposes the acting user's tenant, user, branch, name and role, each nullable.
 */
namespace WELVOLIA.Infrastructure;

public interface ICurrentUser
{
    Guid? TenantId { get; }
    Guid? UserId { get; }
    Guid? BranchId { get; }
    string? UserName { get; }
    string? Role { get; }
}
