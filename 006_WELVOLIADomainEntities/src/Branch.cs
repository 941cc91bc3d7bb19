/*
 * A named clinic branch that starts active unless IsActive is cleared.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class Branch : TenantEntity
{
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}
