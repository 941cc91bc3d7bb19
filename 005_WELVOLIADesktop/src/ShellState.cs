using System.Windows.Controls;

namespace WELVOLIA.Desktop;

/// <summary>
/// The main window's nav models: the module list and the management entries.
/// </summary>
public sealed class ShellState
{
    /// <summary>
    /// These keys are the only link between a nav item and its module, so SetActive and Item match
    /// on them exactly and each must stay unique.
    /// </summary>
    public const string Dashboard = "genel";
    public const string Patients = "hastalar";
    public const string Appointments = "randevular";
    public const string Exam = "klinik";
    public const string Stock = "stok";
    public const string Farm = "ciftlik";
    public const string Reports = "raporlar";
    public const string Settings = "ayarlar";
    public const string Messages = "iletiler";
    public const string Hospital = "yatis";

    public IReadOnlyList<NavItem> Navigation { get; } = new[]
    {
        new NavItem("\uE8A9", "Genel Bakış", Dashboard),
        new NavItem("\uE77B", "Hasta & Sahipler", Patients),
        new NavItem("\uE787", "Randevular", Appointments),
        new NavItem("\uE95E", "Klinik İşlemleri", Exam),
        new NavItem("\uEB51", "Yatan Hastalar", Hospital, warn: true),
        new NavItem("\uE80F", "Çiftlik & Sürü", Farm),
        new NavItem("\uE7B8", "Stok & Finans", Stock, warn: true),
        new NavItem("\uE8BD", "İletiler", Messages),
        new NavItem("\uE9D2", "Raporlar", Reports),
    };

    public IReadOnlyList<NavItem> Management { get; } = new[]
    {
        new NavItem("\uE713", "Ayarlar", Settings),
    };

    /// <summary>The sidebar's entries: the modules, then the management entries.</summary>
    public IEnumerable<NavItem> Items => Navigation.Concat(Management);

    /// <summary>Marks a single item active; deactivates the rest.</summary>
    public void SetActive(string key)
    {
        // Walks both lists so that activating a Management entry also clears any active Navigation
        // item, leaving at most one marked.
        foreach (var nav in Navigation.Concat(Management))
            nav.Active = nav.Key == key;
    }

    /// <summary>
    /// The nav item with the given key, from either list.
    /// </summary>
    public NavItem Item(string key) => Navigation.Concat(Management).First(i => i.Key == key);
}
