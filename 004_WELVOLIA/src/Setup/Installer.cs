/*
 * Installs, updates and removes the program in two modes. A host runs the bundled server with its
 * own data folder; a client (options.IsClient) only points the desktop program at a host's URL.
 * InstallAsync runs its steps in a fixed order: stop running copies, copy the package, write
 * sunucu.json, create shortcuts and registry entries, open the firewall, and, for a host with a
 * key, start the server and activate the licence through it. Uninstall undoes these steps using
 * the saved settings. FirewallAllowed and LastPort hold the results of the last InstallAsync and
 * are reset at its start.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using WELVOLIA.Licensing;

namespace WELVOLIA.Setup;

/// <summary>
/// Kurulumun işleri. Kurulum paketinde, kurulum programının yanında "uygulama" klasörü bulunur: masaüstü programı
/// (WELVOLIA.Desktop.exe) ve yanında sunucu (WELVOLIA.Api.exe; masaüstü onu kendi klasöründe arar). Paket kurulum klasörüne
/// kopyalanır; ayarlar kurulum klasöründeki sunucu.json'a yazılır (masaüstü programı onu ..\sunucu.json olarak okur).
/// </summary>
public static class Installer
{
    private const string AppName = "WELVOLIA";
    private const string DesktopExe = "WELVOLIA.Desktop.exe";
    private const string ServerExe = "WELVOLIA.Api.exe";
    private const string AppDir = "uygulama";
    private const string SettingsName = "sunucu.json";
    /// <summary>
    /// This UDP port is opened in the firewall together with the TCP port when a host shares its
    /// server on the network.
    /// </summary>
    private const int DiscoveryPort = 51870;
    /// <summary>
    /// Both registry keys are written under HKEY_CURRENT_USER, so only the firewall step asks for
    /// administrator approval.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WELVOLIA";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Sunucunun varsayılan veri klasörüyle aynı (Database:DataFolder verilmediğinde).</summary>
    public static string DefaultDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELVOLIA");

    /// <summary>
    /// ToString(3) gives major.minor.build, such as 2.4.1; an assembly without a version reports
    /// 1.0.0.
    /// </summary>
    public static string Version => typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>null: güvenlik duvarı izni denenmedi; false: onay verilmedi ya da eklenemedi.</summary>
    public static bool? FirewallAllowed { get; private set; }

    /// <summary>Son kurulumda ayarlanan http portu.</summary>
    public static int LastPort { get; private set; } = 5187;

    /// <summary>Önceki kurulumun klasörü; kurulu değilse null.</summary>
    public static string? InstalledFolder()
    {
        if (OperatingSystem.IsWindows())
        {
            // A registry entry counts only if the recorded folder still holds sunucu.json;
            // otherwise the default Folder of a new Options is checked the same way.
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            if (key?.GetValue("InstallLocation") is string folder && File.Exists(Path.Combine(folder, SettingsName)))
                return folder;
        }
        var standard = new Options().Folder;
        return File.Exists(Path.Combine(standard, SettingsName)) ? standard : null;
    }

    /// <summary>Kurulum klasöründeki sunucu.json; yoksa ya da bozuksa boş. Sayı/mantık değerleri metne çevrilir.</summary>
    public static Dictionary<string, string> ReadSettings(string folder)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var path = Path.Combine(folder, SettingsName);
            if (!File.Exists(path)) return result;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            // Null, object and array values are skipped, while numbers and booleans keep their raw
            // JSON text, so port 5187 reads as "5187" and true reads as "true".
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Object or JsonValueKind.Array))
                    result[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // A missing, unreadable or malformed file yields an empty dictionary, whose keys compare
        // case-insensitively.
        return result;
    }

    /// <summary>"192.168.1.10", "pc:5187", "http://pc:5187/" → "http://pc:5187" (port yazılmazsa 5187). Geçersizse null.</summary>
    public static string? NormalizeServerUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return null;
        var port = uri.IsDefaultPort && !text.Contains($":{uri.Port}", StringComparison.Ordinal) ? 5187 : uri.Port;
        return $"{uri.Scheme}://{uri.Host}:{port}";
    }

    /// <summary>Veri klasöründe sunucunun etkinleştirmede yazdığı lisans var mı? (Veritabanını sunucu etkinleştirmeden önce açar.)</summary>
    public static bool HasExistingData(string? dataFolder)
    {
        var folder = dataFolder ?? DefaultDataFolder;
        // Only lisans.json is checked; other files in the folder do not count as existing data.
        return File.Exists(Path.Combine(folder, "lisans.json"));
    }

    /// <summary>Ana bilgisayar bu adreste yanıt veriyor mu? Başarılıysa pencere başlığı, değilse kullanıcıya mesaj.</summary>
    public static async Task<(bool ok, string? title)> ProbeServerAsync(string url)
    {
        var (ok, title, _) = await ServerInfoAsync(url);
        return (ok, title);
    }

    /// <summary>GET /api/v1/license (açık uç): pencere başlığı ve ana bilgisayarın cihaz kimliği.</summary>
    private static async Task<(bool ok, string? title, string? machineId)> ServerInfoAsync(string url)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var response = await http.GetAsync(url.TrimEnd('/') + "/api/v1/license");
            if (!response.IsSuccessStatusCode)
                return (false, await ProblemAsync(response) ?? $"Ana bilgisayar yanıt verdi ama bağlantıyı kabul etmedi ({(int)response.StatusCode}).", null);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            return (true,
                root.TryGetProperty("window", out var w) && w.ValueKind == JsonValueKind.String ? w.GetString() : AppName,
                root.TryGetProperty("machineId", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (false, $"Ana bilgisayara ulaşılamadı ({url}). Ana bilgisayarın açık olduğunu, WELVOLIA'in orada " +
                           "“Ana bilgisayar” olarak kurulduğunu ve iki bilgisayarın aynı ağda olduğunu denetleyin.", null);
        }
    }

    /// <summary>Programı kurar ya da günceller. Kullanıcının düzeltebileceği sorunlarda InstallException atar.</summary>
    public static async Task InstallAsync(Options options, Action<string, int> progress)
    {
        // Results from an earlier call are cleared, so callers see only this run's outcome.
        FirewallAllowed = null;
        LastPort = options.Port;
        var folder = options.Folder;
        var dataFolder = options.DataFolder ?? DefaultDataFolder;
        // A host install is fresh when its data folder has no lisans.json; a client install is
        // never fresh.
        var fresh = !options.IsClient && !HasExistingData(options.DataFolder);

        // İlk kurulum anahtarsız tamamlanmaz (sessiz kurulumda sihirbaz sormaz); yönetici bilgilerini sunucu etkinleştirirken denetler.
        if (!options.IsClient && (fresh || options.Key.Length > 0) && !LicenseServer.IsValidKey(options.Key))
            throw new InstallException("Lisans anahtarı NESTA-XXXX-XXXX-XXXX biçiminde olmalı.");
        var source = AppContext.BaseDirectory;
        // The desktop program is always required, but the server executable only for a host
        // install.
        if (!File.Exists(Path.Combine(source, AppDir, DesktopExe)) || (!options.IsClient && !File.Exists(Path.Combine(source, AppDir, ServerExe))))
            throw new InstallException("Kurulum dosyaları eksik: kurulum programı “uygulama” klasörüyle birlikte çalıştırılmalı.");

        progress("Çalışan WELVOLIA kapatılıyor…", 5);
        // Processes running from the target folder are killed first, so that overwriting their
        // files does not fail on locked files.
        StopRunning(folder);

        progress("Program dosyaları kopyalanıyor…", 15);
        Directory.CreateDirectory(folder);
        // When setup runs from the install folder itself, the copy is skipped because source and
        // target would be the same files.
        if (!SamePath(source, folder)) CopyTree(source, folder);

        progress("Ayarlar yazılıyor…", 45);
        var serverId = options.ServerId;
        // For a client, the host's own machineId replaces options.ServerId when the host answers;
        // otherwise the given value, which may be null, is kept.
        if (options.IsClient) serverId = (await ServerInfoAsync(options.ServerUrl!)).machineId ?? serverId;
        WriteSettings(folder, options, dataFolder, serverId);

        var desktop = Path.Combine(folder, AppDir, DesktopExe);
        if (options.Shortcuts)
        {
            progress("Kısayollar oluşturuluyor…", 55);
            foreach (var place in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
                Shortcut(Path.Combine(Environment.GetFolderPath(place), AppName + ".lnk"), desktop);
        }

        if (OperatingSystem.IsWindows())
        {
            // Hatırlatmalar ve otomatik yedek için sunucu parçası Windows açılışında kendiliğinden başlar.
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            // A client removes the autostart entry; a host sets it to start the desktop program
            // with --sunucu.
            if (options.IsClient) run.DeleteValue(AppName, false);
            else run.SetValue(AppName, $"\"{desktop}\" --sunucu");

            if (options.Register)
            {
                using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
                // The uninstall commands point at the copy of the setup program inside the install
                // folder, which CopyTree placed there along with the rest of the package.
                var setup = Path.Combine(folder, Path.GetFileName(Environment.ProcessPath ?? "WELVOLIA.Setup.exe"));
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", AppName);
                key.SetValue("InstallLocation", folder);
                key.SetValue("DisplayIcon", desktop);
                key.SetValue("UninstallString", $"\"{setup}\" /kaldir");
                key.SetValue("QuietUninstallString", $"\"{setup}\" /kaldir /sessiz");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        if (!options.IsClient && options.Share && options.Firewall)
        {
            progress("Güvenlik duvarı izni ekleniyor…", 65);
            // In the elevated command, '&' runs the first add whether or not deleting an old rule
            // succeeded, while '&&' adds the UDP rule only after the TCP rule succeeded; the exit
            // code of the whole chain becomes FirewallAllowed.
            FirewallAllowed = Elevated(
                $"netsh advfirewall firewall delete rule name=\"{AppName}\" >nul & " +
                $"netsh advfirewall firewall add rule name=\"{AppName}\" dir=in action=allow protocol=TCP localport={options.Port} && " +
                $"netsh advfirewall firewall add rule name=\"{AppName}\" dir=in action=allow protocol=UDP localport={DiscoveryPort}");
        }

        // A client, or a host update run without a key, stops here: the server is neither started
        // nor activated.
        if (options.IsClient || options.Key.Length == 0) { progress("Kurulum tamamlandı.", 100); return; }

        progress("Sunucu başlatılıyor…", 75);
        // Setup reaches the server through localhost even when the server is bound to all
        // interfaces.
        var baseUrl = $"http://localhost:{options.Port}";
        await StartServerAsync(folder, options, dataFolder, baseUrl);

        progress("Lisans etkinleştiriliyor…", 85);
        await ActivateAsync(baseUrl, options);
        progress("Kurulum tamamlandı.", 100);
    }

    /// <summary>Program dosyalarını, kısayolları ve kayıtları kaldırır; veri klasörüne dokunmaz.</summary>
    public static void Uninstall(string? folder)
    {
        // Yalnızca kurulumun sunucu.json'unu taşıyan klasör kaldırılır.
        if (folder is null || !File.Exists(Path.Combine(folder, SettingsName))) return;
        // Settings are read before anything is deleted, because the firewall step below depends on
        // Network:Share.
        var settings = ReadSettings(folder);
        StopRunning(folder);
        foreach (var place in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            TryDelete(Path.Combine(Environment.GetFolderPath(place), AppName + ".lnk"));
        if (OperatingSystem.IsWindows())
        {
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true)) run?.DeleteValue(AppName, false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
        // The rule is removed only when the host was installed as shared, since InstallAsync adds
        // it only in that case.
        if (string.Equals(settings.GetValueOrDefault("Network:Share"), "true", StringComparison.OrdinalIgnoreCase))
            Elevated($"netsh advfirewall firewall delete rule name=\"{AppName}\"");

        // Yalnızca kurulumun koyduğu dosyalar silinir; veri klasörü kurulum klasörünün içinde olsa bile kalır.
        try { if (Directory.Exists(Path.Combine(folder, AppDir))) Directory.Delete(Path.Combine(folder, AppDir), true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var self = Environment.ProcessPath;
        // Üst düzeyde kurulumun yazdıkları: ayarlar, günlük ve kopyalanan kurulum programının kendi dosyaları.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { SettingsName, "kurulum.log", Path.GetFileName(self) ?? SettingsName };
        // The Installer and LicenseServer assembly names are each added with every listed
        // extension: .exe, .dll, .pdb, .deps.json and .runtimeconfig.json.
        foreach (var name in new[] { typeof(Installer).Assembly.GetName().Name, typeof(LicenseServer).Assembly.GetName().Name })
            foreach (var ext in new[] { ".exe", ".dll", ".pdb", ".deps.json", ".runtimeconfig.json" }) written.Add(name + ext);
        foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder) : [])
        {
            if (!written.Contains(Path.GetFileName(file))) continue;
            // ping -n 3 to localhost waits about two seconds so that setup can exit first; rd
            // afterwards removes the folder only if it is empty by then.
            if (self is not null && SamePath(file, self))
            {
                // Çalışan kurulum programı kendini silemez: kapandıktan sonra silinir.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 localhost >nul & del /q \"{file}\" & rd \"{folder}\"")
                { CreateNoWindow = true, UseShellExecute = false });
                continue;
            }
            TryDelete(file);
        }
        // The install folder itself is removed only when nothing at all is left in it, so a data
        // folder placed inside it survives.
        try { if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Kurulan masaüstü programını başlatır.</summary>
    public static void Launch(string folder)
    {
        var exe = Path.Combine(folder, AppDir, DesktopExe);
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! });
    }

    // --- yardımcılar ------------------------------------------------------------------

    private static void WriteSettings(string folder, Options options, string dataFolder, string? serverId)
    {
        var path = Path.Combine(folder, SettingsName);
        JsonObject settings;
        // Existing settings are loaded and updated in place, so keys this method does not manage
        // are kept; unreadable JSON or a non-object root starts from an empty object.
        try { settings = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : []; }
        catch (JsonException) { settings = []; }
        settings["port"] = options.Port;                                   // masaüstü sayı olarak okur
        // Sharing is stored as the text true or false, and it is always false for a client.
        settings["Network:Share"] = options.Share && !options.IsClient ? "true" : "false";
        // License:ServerUrl is only ever added or overwritten here, so an earlier value stays when
        // none is given.
        if (options.LicenseServerUrl is not null) settings["License:ServerUrl"] = options.LicenseServerUrl;
        if (options.IsClient)
        {
            // Client keys and host keys exclude each other: each mode removes the other mode's
            // entries, so a machine that switches role keeps no stale setting.
            settings.Remove("Database:DataFolder");
            settings["sunucu"] = options.ServerUrl;                        // tam adres: http://host:port
            if (serverId is not null) settings["sunucuKimlik"] = serverId; else settings.Remove("sunucuKimlik");
        }
        else
        {
            settings["Database:DataFolder"] = dataFolder;
            settings.Remove("sunucu");
            settings.Remove("sunucuKimlik");
        }
        File.WriteAllText(path, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Kurulan sunucuyu, sunucunun kendi ayar adlarıyla başlatır ve yanıt verene dek bekler.</summary>
    private static async Task StartServerAsync(string folder, Options options, string dataFolder, string baseUrl)
    {
        var exe = Path.Combine(folder, AppDir, ServerExe);
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        // Arguments use the --Key value form with the server's configuration names; sharing binds
        // all interfaces with '*', and otherwise the server listens only on localhost.
        foreach (var arg in new[]
                 {
                     "--urls", $"http://{(options.Share ? "*" : "localhost")}:{options.Port}",
                     "--Database:DataFolder", dataFolder,
                     "--Network:Share", options.Share ? "true" : "false",
                 })
            info.ArgumentList.Add(arg);
        if (options.LicenseServerUrl is not null) { info.ArgumentList.Add("--License:ServerUrl"); info.ArgumentList.Add(options.LicenseServerUrl); }

        Process server;
        try { server = Process.Start(info) ?? throw new InstallException("Sunucu başlatılamadı."); }
        catch (Win32Exception ex) { throw new InstallException("Sunucu başlatılamadı: " + ex.Message); }

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // The loop makes up to 120 polls with a 500 ms pause between them, and each request may
        // take up to 5 seconds, so the wait lasts at least a minute and longer if requests hang.
        for (var i = 0; i < 120; i++)
        {
            // If the server exits early, this is reported with its exit code instead of waiting
            // out the whole loop.
            if (server.HasExited)
                throw new InstallException($"Sunucu açılırken kapandı (çıkış kodu {server.ExitCode}). Port {options.Port} başka bir program tarafından kullanılıyor olabilir; /port= ile başka bir port seçin.");
            try
            {
                using var response = await http.GetAsync(baseUrl + "/health");
                // On success the started server process is left running.
                if (response.IsSuccessStatusCode) return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
            await Task.Delay(500);
        }
        throw new InstallException("Sunucu bir dakika içinde yanıt vermedi.");
    }

    /// <summary>Lisansı sunucunun kendi yoluyla etkinleştirir; ilk kurulumda ilk yönetici de burada oluşur.</summary>
    private static async Task ActivateAsync(string baseUrl, Options options)
    {
        // Activation gets a 90-second timeout; when it expires, the TaskCanceledException caught
        // below becomes a message about the internet connection.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v1/license/activate")
        {
            Content = JsonContent.Create(new
            {
                key = options.Key,
                // Sunucu yönetici bilgilerini yalnızca hiç klinik yokken kullanır.
                adminName = options.AdminName.Trim(),
                adminEmail = options.AdminEmail.Trim(),
                adminPassword = options.AdminPassword,
            }),
        };
        request.Headers.Add("X-Requested-With", "welvolia");
        try
        {
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                throw new InstallException(await ProblemAsync(response) ?? $"Lisans etkinleştirilemedi ({(int)response.StatusCode}).");
        }
        catch (TaskCanceledException) { throw new InstallException("Lisans etkinleştirme zaman aşımına uğradı. İnternet bağlantınızı denetleyip yeniden deneyin."); }
    }

    /// <summary>Sunucunun hata yanıtındaki mesaj (ProblemDetails.detail ya da message).</summary>
    private static async Task<string?> ProblemAsync(HttpResponseMessage response)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // The first of detail, message and error that holds a string is returned; a body that
            // is not JSON gives null, and callers then fall back to a message with the status
            // code.
            foreach (var name in new[] { "detail", "message", "error" })
                if (doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>Bu klasörden çalışan masaüstü programını ve sunucuyu kapatır (dosyalar üzerine yazılabilsin).</summary>
    private static void StopRunning(string folder)
    {
        // A trailing separator is forced so that the folder C:\App does not also match processes
        // under C:\App2.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var name in new[] { Path.GetFileNameWithoutExtension(DesktopExe), Path.GetFileNameWithoutExtension(ServerExe) })
        foreach (var process in Process.GetProcessesByName(name))
        {
            using (process)
            {
                try
                {
                    // Processes whose main module cannot be read, or lies outside the folder, are
                    // left alone, and access errors on other processes are ignored.
                    if (process.MainModule?.FileName is not { } file || !file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    process.Kill(entireProcessTree: true);
                    // Waits up to 10 seconds for the killed process tree to exit before moving on.
                    process.WaitForExit(10_000);
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
            }
        }
    }

    private static void CopyTree(string from, string to)
    {
        // Directories are created first, so every file copy finds its target folder.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(from, file);
            // Only the top-level sunucu.json and kurulum.log are skipped, because the relative
            // path must equal the name exactly; an existing install therefore keeps its settings
            // and log.
            if (relative is SettingsName or "kurulum.log") continue;
            File.Copy(file, Path.Combine(to, relative), overwrite: true);
        }
    }

    /// <summary>Masaüstü/Başlat menüsü kısayolu (Windows Script Host ile).</summary>
    private static void Shortcut(string path, string target)
    {
        // Does nothing when not on Windows or when the WScript.Shell COM class is not registered.
        if (!OperatingSystem.IsWindows() || Type.GetTypeFromProgID("WScript.Shell") is not { } type) return;
        dynamic shell = Activator.CreateInstance(type)!;
        var link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        // ',0' selects the first icon inside the executable.
        link.IconLocation = target + ",0";
        link.Description = AppName;
        link.Save();
    }

    /// <summary>Komutu yönetici onayıyla çalıştırır; onay verilmez ya da komut başarısız olursa false.</summary>
    private static bool Elevated(string command)
    {
        try
        {
            // The runas verb asks for administrator approval and needs UseShellExecute; declining
            // the prompt raises Win32Exception.
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command)
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            if (process is null) return false;
            process.WaitForExit();
            // Success means cmd exited with 0, which is the exit code of the last command it ran.
            return process.ExitCode == 0;
        }
        catch (Win32Exception) { return false; }   // kullanıcı onay vermedi
    }

    private static void TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Compares full paths case-insensitively after dropping a trailing separator, so 'C:\App\' and
    /// 'c:\app' are equal.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
}
