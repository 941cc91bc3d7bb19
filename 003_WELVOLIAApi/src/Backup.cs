/*
 * Creates, lists and locates zip backups holding the SQLite database and the data folder's files
 * and keys subfolders. CreateAsync copies the database with VACUUM INTO to a temporary file,
 * checks the copy with VerifyAsync, writes the archive under a temporary name, renames it into
 * place and then prunes older archives. List, PathOf and pruning only see file names that match
 * NamePattern. An instance semaphore lets one backup run at a time.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>Bir yedek dosyasının anlık görüntüsü — dosya adı zaten yapısal
/// olduğundan veritabanına hiçbir şey yazılmaz.</summary>
public sealed record BackupFile(string Name, long Size, DateTime CreatedAtUtc, string Kind);

/// <summary>
/// Sıcak yedek: her şey tek bir arşivde — SQLite için <c>VACUUM INTO</c> ile
/// alınan tutarlı veritabanı kopyası, yüklenen dosyalar (<c>files/</c>) ve şifre
/// anahtarları (<c>keys/</c>). Geri yükleme kasıtlı olarak uygulama içinde
/// yapılmıyor: güvenli tek yol sunucuyu durdurup dosyaları elle geri koymak —
/// proje klasöründeki yedekten-don.ps1 bunu yapar (yedek klasörü: Backup:Folder
/// yapılandırması, yoksa &lt;veri&gt;/backups).
/// </summary>
public sealed partial class BackupService(Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Setting keys and retention choices for callers; CreateAsync itself receives the keep count
    /// as a parameter.
    /// </summary>
    public const string EnabledKey = "backup.enabled";
    public const string KeepKey = "backup.keep";
    public const int DefaultKeep = 14;
    public static readonly int[] KeepOptions = [7, 14, 30, 90];

    // Aynı anda yalnız bir yedek alınır — kilit süreç içi, bu uygulamada tek örnek.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The pattern is anchored at both ends: group 1 is an 8-digit date, group 2 a 6-digit time and
    /// group 3 the kind.
    /// </summary>
    [GeneratedRegex(@"^welvolia-yedek-(\d{8})-(\d{6})-(otomatik|elle)\.zip$")]
    private static partial Regex NamePattern();

    public string DataFolder => WELVOLIA.Infrastructure.DependencyInjection.DataFolder(configuration);
    public string Folder
    {
        get
        {
            var configured = configuration["Backup:Folder"];
            // An empty configured value also falls back to the backups subfolder, and the folder
            // is created on every read.
            var folder = configured is { Length: > 0 } ? configured : Path.Combine(DataFolder, "backups");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>PostgreSQL kurulumunda yedek veritabanı sunucusunun kendi araçlarıyla alınır.</summary>
    public bool Supported => !(configuration["Database:Provider"] ?? "Sqlite").Equals("Postgres", StringComparison.OrdinalIgnoreCase);

    public static bool ValidName(string name) => NamePattern().IsMatch(name);

    /// <summary>
    /// Returns null for any name failing the pattern, so the fixed character set keeps callers from
    /// reaching paths outside the folder, and also returns null when the file does not exist.
    /// </summary>
    public string? PathOf(string name)
    {
        if (!ValidName(name)) return null;
        var path = Path.Combine(Folder, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The glob pre-filters and the regex confirms; CreatedAtUtc comes from the file's last write
    /// time, not from the timestamp in the name.
    /// </summary>
    public List<BackupFile> List() => new DirectoryInfo(Folder).GetFiles("welvolia-yedek-*.zip")
        .Where(file => ValidName(file.Name))
        .Select(file => new BackupFile(
            file.Name, file.Length, file.LastWriteTimeUtc,
            NamePattern().Match(file.Name).Groups[3].Value == "otomatik" ? "Otomatik" : "Elle"))
        .OrderByDescending(file => file.CreatedAtUtc).ToList();

    public async Task<BackupFile> CreateAsync(AppDbContext db, bool automatic, int keep, CancellationToken ct)
    {
        if (!Supported) throw new InvalidOperationException("Bu kurulumda yedek veritabanı sunucusunun araçlarıyla alınır.");
        // Waits at most one second; the try block starts only after the semaphore is acquired, so
        // the finally block releases only a slot this call holds.
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(1), ct))
            throw new InvalidOperationException("Şu anda başka bir yedek alınıyor; birazdan yeniden deneyin.");
        var tag = automatic ? "otomatik" : "elle";
        var folder = Folder;
        // The GUID-named snapshot never matches the backup pattern, so List ignores it.
        var snapshot = Path.Combine(folder, $"gecici-{Guid.NewGuid():N}.db");
        try
        {
            var now = DateTime.UtcNow + Seed.Istanbul;
            // Two backups of the same kind within one second get the same name, and the later
            // rename replaces the earlier archive.
            var name = $"welvolia-yedek-{now:yyyyMMdd-HHmmss}-{tag}.zip";
            var target = Path.Combine(folder, name);
            var partial = target + ".yarim";

            // The interpolated path is passed to SQLite as a parameter rather than spliced into
            // the SQL text.
            await db.Database.ExecuteSqlAsync($"VACUUM INTO {snapshot}", ct);
            await VerifyAsync(snapshot, ct);

            // The archive is written under a .yarim suffix, which the pattern's .zip ending
            // rejects, so it appears in List only after the rename.
            await using (var stream = new FileStream(partial, FileMode.Create))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(snapshot, "welvolia.db", CompressionLevel.Optimal);
                // Entry names use forward slashes so nested files keep their folder structure
                // inside the archive.
                foreach (var section in (string[])["files", "keys"])
                {
                    var root = Path.Combine(DataFolder, section);
                    if (!Directory.Exists(root)) continue;
                    foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(file, section + "/" + Path.GetRelativePath(root, file).Replace('\\', '/'), CompressionLevel.Fastest);
                }
                var readme = zip.CreateEntry("yedek-bilgisi.txt").Open();
                await using (var writer = new StreamWriter(readme))
                    await writer.WriteAsync($"WELVOLIA yedeği\r\nAlındığı an: {now:dd.MM.yyyy HH:mm:ss} (İstanbul)\r\nTür: {(automatic ? "Otomatik" : "Elle")}\r\n\r\n" +
                        "İçerik: welvolia.db (veritabanı), files/ (yüklenen dosyalar), keys/ (şifre anahtarları).\r\n" +
                        "Geri yükleme: sunucuyu durdurun, bu dosyaların tümünü veri klasörüne açın (welvolia.db-wal ve welvolia.db-shm varsa silin), sunucuyu yeniden başlatın.\r\n" +
                        "Kolay yol: proje klasöründeki yedekten-don.ps1 betiği.\r\n" +
                        "Not: keys/ klasörü Windows'ta o bilgisayarın kullanıcısına bağlıdır; başka bilgisayara taşınırsa SMS sağlayıcı şifresi Ayarlar'dan yeniden girilmelidir.\r\n");
            }
            File.Move(partial, target, overwrite: true);

            // Newest first, the first max(keep, 1) archives stay. With keep 14 and 16 archives,
            // the two oldest are deleted, and keep 0 still keeps the newest one. Delete failures
            // are ignored.
            foreach (var old in List().Skip(Math.Max(keep, 1)))
                try { File.Delete(Path.Combine(folder, old.Name)); } catch (IOException) { }
            return List().First(file => file.Name == name);
        }
        finally
        {
            // Geçici anlık kopyayı her koşulda temizle — ağ paylaşımı kopup yarım
            // kalırsa bir sonraki alımda eski dosyalarla karışmasın.
            try
            {
                foreach (var leftover in ((string[])[snapshot]).Concat(Directory.EnumerateFiles(folder, "*.yarim")))
                    try { File.Delete(leftover); } catch (IOException) { }
            }
            finally { _gate.Release(); }
        }
    }

    /// <summary>Yedek bozuksa bunu geri yükleme denemesinde değil, yedek alınırken öğrenmek istiyoruz.</summary>
    internal static async Task VerifyAsync(string path, CancellationToken ct)
    {
        // Pooling is off so the file handle closes on dispose and the finally block in CreateAsync
        // can delete the snapshot.
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA quick_check";
        // quick_check returns the single row "ok" when it finds no problems. Anything else throws,
        // so CreateAsync builds no archive from a damaged copy.
        var result = Convert.ToString(await command.ExecuteScalarAsync(ct)) ?? "";
        if (!result.Equals("ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Yedek kopyası bütünlük sınamasından geçmedi: " + result);
    }
}
