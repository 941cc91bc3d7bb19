/*
 * Defines the four role names used as keys in Permissions and lists them in All.
 */
namespace WELVOLIA.Domain.Entities;

public static class Roles
{
    public const string Admin = "Yönetici";
    public const string Vet = "Hekim";
    public const string Reception = "Sekreter";
    public const string Technician = "Teknisyen";

    public static readonly string[] All = { Admin, Vet, Reception, Technician };
}
