namespace WELVOLIA.Setup;

/// <summary>Kurulumun seçenekleri: komut satırından ya da sihirbazdan doldurulur.</summary>
public sealed record Options
{
    /// <summary>Yönetici izni gerektirmeyen kullanıcı klasörü.</summary>
    public string Folder { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WELVOLIA");
    public string Key { get; init; } = "";
    public string AdminName { get; init; } = "";
    public string AdminEmail { get; init; } = "";
    public string AdminPassword { get; init; } = "";
    public int Port { get; init; } = 5187;
    /// <summary>null: sunucunun varsayılan veri klasörü (Installer.DefaultDataFolder).</summary>
    public string? DataFolder { get; init; }
    public bool Shortcuts { get; init; } = true;
    public string? LicenseServerUrl { get; init; }
    /// <summary>Ana bilgisayar: veriler ağdaki diğer bilgisayarlarla paylaşılır.</summary>
    public bool Share { get; init; }
    /// <summary>Ek bilgisayarın bağlandığı ana bilgisayar (http://host:port); doluysa bu bir istemci kurulumudur.</summary>
    public string? ServerUrl { get; init; }
    /// <summary>Ana bilgisayarın cihaz kimliği (ağda yeniden bulmak için).</summary>
    public string? ServerId { get; init; }
    public bool Firewall { get; init; } = true;
    /// <summary>Programlar ve Özellikler'e kaldırma kaydı eklenir.</summary>
    public bool Register { get; init; } = true;

    public bool IsClient => ServerUrl is not null;
}

/// <summary>Kullanıcıya gösterilecek kurulum hatası.</summary>
public sealed class InstallException(string message) : Exception(message);
