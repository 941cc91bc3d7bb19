namespace WELVOLIA.Domain.Entities;

/// <summary>
/// Grants permission strings to the role names defined in Roles through a fixed table. Admin gets
/// all eleven permissions, Vet seven, Reception five and Technician two.
/// </summary>
public static class Permissions
{
    public const string ManageUsers = "users.manage";
    public const string ManageSettings = "settings.manage";
    public const string WriteClinical = "clinical.write";
    public const string WriteRecords = "records.write";
    public const string WriteAppointments = "appointments.write";
    public const string WriteStock = "stock.write";
    public const string WriteFinance = "finance.write";
    public const string ViewFinance = "finance.view";
    public const string ViewReports = "reports.view";
    public const string ViewAudit = "audit.view";
    public const string SendMessages = "messages.send";

    /// <summary>
    /// An unknown role, or one that differs only in letter case, gets an empty list, so Has returns
    /// false for it.
    /// </summary>
    public static IReadOnlyList<string> For(string role) => Map.TryGetValue(role, out var p) ? p : Array.Empty<string>();
    /// <summary>
    /// Example: Has(Roles.Vet, WriteFinance) is false because Vet's list leaves it out, while
    /// Reception's list includes it.
    /// </summary>
    public static bool Has(string role, string permission) => For(role).Contains(permission);

    private static readonly Dictionary<string, string[]> Map = new()
    {
        [Roles.Admin] = new[] { ManageUsers, ManageSettings, WriteClinical, WriteRecords, WriteAppointments, WriteStock, WriteFinance, ViewFinance, ViewReports, ViewAudit, SendMessages },
        [Roles.Vet] = new[] { WriteClinical, WriteRecords, WriteAppointments, WriteStock, ViewFinance, ViewReports, SendMessages },
        [Roles.Reception] = new[] { WriteRecords, WriteAppointments, WriteFinance, ViewFinance, SendMessages },
        [Roles.Technician] = new[] { WriteAppointments, WriteStock },
    };
}
