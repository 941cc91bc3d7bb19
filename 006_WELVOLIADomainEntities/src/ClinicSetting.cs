/*
 * Holds one tenant-scoped setting as a free-form string key and string value.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class ClinicSetting : TenantEntity
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
