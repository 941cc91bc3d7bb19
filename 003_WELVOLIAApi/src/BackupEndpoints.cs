using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Application;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>Klinik evinin kendi verisini güvende tutmanın yolu: el ile ya da her
/// gece otomatik alınan veritabanı yedeği. Google Drive bağlıysa her yedek
/// oraya da gider.
/// Hepsi yönetici için — yedek tüm hastaların verisi.</summary>
public static class BackupEndpoints
{
    /// <summary>
    /// Only values listed in KeepOptions are accepted; a missing, non-numeric or unlisted stored
    /// value falls back to 14.
    /// </summary>
    static int KeepOf(Dictionary<string, string> settings) =>
        int.TryParse(settings.GetValueOrDefault("backup.keep"), out var n)
        && BackupService.KeepOptions.Contains(n) ? n : BackupService.DefaultKeep;

    public static bool EnabledOf(Dictionary<string, string> settings) =>
        settings.GetValueOrDefault("backup.enabled", "1") == "1";

    public static int KeepFrom(Dictionary<string, string> settings) => KeepOf(settings);

    /// Tek kliniğe özgü yedek iki alanda engellenir. PostgreSQL'de tüm kurulum
    /// paylaşımlı veritabanı dediğimiz şey: yedeği sunucu yöneticisi alır.
    /// SQLite'da ise her kurulumun kendi bileşeni dosyadır; birden çok kliniğin
    /// aynı dosyadan yedek alınması ve geri yüklenmesi ayrı ayrı veri kaybı riski
    /// doğurur. Böyle bir merkezî mod kararı verilene kadar yedek kapatılır.
    internal static async Task<string?> BlockAsync(AppDbContext db, BackupService backups)
    {
        if (!backups.Supported)
            return "Bu kurulum PostgreSQL kullanıyor; yedek veritabanı sunucusunun kendi araçlarıyla alınır.";
        // Tenants are counted with query filters off, so every clinic in the database counts, not
        // only the caller's own.
        if (await db.Tenants.IgnoreQueryFilters().CountAsync() > 1)
            return "Bu sunucuda birden çok klinik var; yedek sunucu yöneticisi tarafından alınır.";
        return null;
    }

    static async Task<object> ShapeAsync(AppDbContext db, BackupService backups)
    {
        var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value);
        var block = await BlockAsync(db, backups);
        // When blocked, no files are listed, so totalSize is 0, lastAuto is null and stale is
        // false.
        var items = block is null ? backups.List() : [];
        return new
        {
            available = block is null,
            reason = block,
            enabled = EnabledOf(settings),
            keep = KeepOf(settings),
            keepOptions = BackupService.KeepOptions,
            folder = block is null ? backups.Folder : null,
            schedule = "Her gün 03:00'ten sonra (sunucu o saatte kapalıysa açıldığında)",
            items,
            totalSize = items.Sum(i => i.Size),
            lastAuto = items.FirstOrDefault()?.CreatedAtUtc,
            stale = block is null
                && (items.Count == 0 || DateTime.UtcNow - items[0].CreatedAtUtc > TimeSpan.FromHours(36))
        };
    }

    public static void MapBackups(this RouteGroupBuilder api)
    {
        api.MapGet("/backups", async (AppDbContext db, BackupService backups) =>
            Results.Ok(await ShapeAsync(db, backups))).Requires("settings.manage");

        // Günlük otomatik yedek artık görünmez değil, kliniğin kendi kararına açık.
        api.MapPut("/backups/settings", async (SettingsRequest req, AppDbContext db, BackupService backups) =>
        {
            if (await BlockAsync(db, backups) is { } block)
                return AuthExtensions.Bad(block);
            // Null fields in the request leave their setting unchanged; a given Keep must be one
            // of KeepOptions.
            if (req.Keep is { } keep && !BackupService.KeepOptions.Contains(keep))
                return AuthExtensions.Bad("Geçersiz saklama sayısı.");
            foreach (var (key, value) in new (string Key, string? Value)[]
            {
                ("backup.enabled", req.Enabled is { } on ? on ? "1" : "0" : null),
                ("backup.keep", req.Keep?.ToString())
            })
            {
                // Skipped keys are neither created nor overwritten.
                if (value is null) continue;
                var s = await db.Settings.FirstOrDefaultAsync(s => s.Key == key);
                if (s is null) db.Settings.Add(new ClinicSetting { Key = key, Value = value });
                else s.Value = value;
            }
            // Only turning the automatic backup on or off is written to the audit log; changing
            // the keep count is not.
            if (req.Enabled is { } flip)
                db.Log("Güncelleme", "Yedekleme", "-",
                    flip ? "Otomatik günlük yedek açıldı" : "Otomatik günlük yedek kapatıldı");
            await db.SaveChangesAsync();
            return Results.Ok(await ShapeAsync(db, backups));
        }).Requires("settings.manage");

        api.MapPost("/backups", async (AppDbContext db, BackupService backups, DriveService drive, ICurrentUser current, CancellationToken ct) =>
        {
            if (await BlockAsync(db, backups) is { } block)
                return AuthExtensions.Bad(block);
            var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
            BackupFile file;
            try { file = await backups.CreateAsync(db, false, KeepOf(settings), ct); }
            // Yedek o an alınamıyorsa (örneğin başka bir işlem sürerken) çakışma olarak reddedilir.
            catch (InvalidOperationException x) { return AuthExtensions.Conflict(x.Message); }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
                { return AuthExtensions.Bad($"Yedek alınamadı: {x.Message}"); }
            // Size is shown in kilobytes without decimals, e.g. 2,560,000 bytes gives "2,500 KB".
            db.Log("Yedek", "Yedekleme", "-", $"{file.Name} · {file.Size / 1024.0:N0} KB");
            await db.SaveChangesAsync(ct);

            // Drive bağlı ve otomatikse el ile alınan yedek de hemen eşitlenir;
            // bir sorun çıkarsa yanıtta dürüstçe söylenir.
            string? driveProblem = null;
            var driveUploaded = false;
            var state = await drive.ReadAsync(db, ct);
            // A manual backup is uploaded straight away only when Drive is connected with
            // auto-sync on; otherwise driveUploaded stays false and driveProblem null.
            if (state is { Connected: true, Auto: true })
            {
                (_, _, driveProblem) = await drive.SyncAsync(db, backups, current.TenantId ?? Guid.Empty, ct);
                driveUploaded = driveProblem is null;
            }
            return Results.Ok(new
            {
                file,
                driveUploaded,
                driveProblem,
                state = await ShapeAsync(db, backups)
            });
        }).Requires("settings.manage");

        api.MapGet("/backups/{name}/download", async (string name, AppDbContext db, BackupService backups) =>
        {
            if (await BlockAsync(db, backups) is { } block)
                return AuthExtensions.Bad(block);
            var path = backups.PathOf(name);
            // PathOf returning null means the name does not resolve to an existing backup, so a
            // 404 is returned instead of a file.
            if (path is null) return AuthExtensions.Missing("Yedek");
            db.Log("İndirme", "Yedekleme", "-", name);
            await db.SaveChangesAsync();
            return Results.File(path, "application/zip", name);
        }).Requires("settings.manage");
    }


    public sealed record SettingsRequest(bool? Enabled, int? Keep);
}

/// <summary>Gece 03:00'ten sonra, yedeği olmayan ilk seferde tam yedek alır.
/// Sunucu bu saatte kapalıysa sonraki açılışta alınır.</summary>
public sealed class BackupWorker(
    IServiceScopeFactory scopes, BackupService backups, DriveService drive,
    Maintenance maintenance, ILogger<BackupWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Migrasyondan hemen sonra; veritabanı o anda daha oturmamış olabilir.
        try { await Task.Delay(TimeSpan.FromSeconds(45), ct); }
        catch (TaskCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(ct);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                log.LogError(e, "Otomatik yedek alınamadı");
            }
            try { await Task.Delay(TimeSpan.FromMinutes(10), ct); }
            catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>One pass of the loop: takes the day's backup if it is due, then syncs Drive.</summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        // Local clock is UTC shifted by the fixed Seed.Istanbul offset, so "today" and the
        // 03:00 threshold follow that offset, not the host's time zone.
        var local = DateTime.UtcNow + Seed.Istanbul;
        // Bugün için otomatik yedek zaten var mı?
        var doneToday = backups.Supported && backups.List().Any(f =>
            f.Kind == "Otomatik"
            && DateOnly.FromDateTime(f.CreatedAtUtc + Seed.Istanbul) == DateOnly.FromDateTime(local));
        // Nothing runs while a restore is in progress, so the database is not read or
        // written mid-restore; the check repeats every pass.
        if (backups.Supported && !maintenance.Restoring)
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Yalnız tek bir klinik varken alınır; birkaç klinik varken
            // nelerin çekileceğinde önyargı yapmak, kimsenin veya kaçının
            // yedeksiz kalacağını sessizce belirlemekti.
            var tenants = await db.Tenants.IgnoreQueryFilters().Select(t => t.Id).ToListAsync(ct);
            if (tenants.Count == 1)
            {
                // The worker has no signed-in user, so the scoped CurrentUser is pinned to
                // the only tenant before any tenant-filtered query or Drive sync runs in
                // this scope.
                scope.ServiceProvider.GetRequiredService<CurrentUser>().Override = tenants[0];
                var created = false;
                // Before 03:00 local nothing is taken; after 03:00 the first 10-minute
                // pass without an automatic backup for today takes one, so a server
                // started at 09:00 still gets that day's backup.
                if (local.Hour >= 3 && !doneToday)
                {
                    var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
                    if (BackupEndpoints.EnabledOf(settings))
                    {
                        var file = await backups.CreateAsync(db, true, BackupEndpoints.KeepFrom(settings), ct);
                        log.LogInformation("Otomatik yedek alındı: {Name} ({Size} bayt)", file.Name, file.Size);
                        created = true;
                    }
                }
                // Yeni yedek alındıysa, son eşitleme hatalıysa, hiç yapılmadıysa
                // ya da altı saatten eskiyse Drive eşitlenir.
                var driveState = await drive.ReadAsync(db, ct);
                // Drive sync runs even on days with no new backup: after a fresh backup,
                // after a failed or never-run sync, or once the last sync is older than
                // six hours.
                if (driveState is { Connected: true, Auto: true } &&
                    (created || driveState.LastError is not null
                        || driveState.LastSyncUtc is null
                        || DateTime.UtcNow - driveState.LastSyncUtc > TimeSpan.FromHours(6)))
                {
                    var (uploaded, deleted, driveProblem) = await drive.SyncAsync(db, backups, tenants[0], ct);
                    if (uploaded + deleted > 0)
                        log.LogInformation("Google Drive: {Uploaded} yedek yüklendi, {Deleted} eski yedek silindi", uploaded, deleted);
                }
            }
        }
    }
}
