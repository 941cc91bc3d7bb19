/*
 * Registers the İYS HTTP client, service and optional background worker, and maps the admin
 * endpoints that read status, update connection settings, test the connection, run a sync on
 * demand and requeue failed outgoing submissions. Every endpoint works against the first IysConfig
 * row, and the GET and PUT routes both answer with the summary built by ShapeAsync, so the client
 * gets the same shape either way. Submissions are told apart by Direction ("Giden", "Gelen") and
 * State strings ("Bekliyor", "İşlendi", "Hata", "Atlandı"), which the counts and the retry rule
 * compare literally.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using System.Linq;
using System.Security.Claims;
using System.IO.Compression;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace WELVOLIA.Api;

/// <summary>
/// İleti Yönetim Sistemi (İYS) — ticari iletilerde onayın kanıtlanabilir
/// biçimde alınıp saklanmasını sağlayan Ticaret Bakanlığı zorunlu sistemi.
/// Deneme adresi yalnızca bu bilgisayarı (localhost) gösterebilir.
/// </summary>
public static class IysEndpoints
{
    /// <summary>İYS istemcisi, hizmeti ve arka plan eşitleyicisi.</summary>
    public static IServiceCollection AddIys(this IServiceCollection services, IConfiguration configuration)
    {
        // Requests through the named "iys" client are cancelled after 20 seconds.
        services.AddHttpClient("iys", c => c.Timeout = TimeSpan.FromSeconds(20));
        // One IysService instance serves all requests, so per-request data such as the DbContext
        // is passed into its methods rather than held by it.
        services.AddSingleton<IysService>();
        // Iys:AutoRun=false ile kapatılır.
        if (configuration.GetValue("Iys:AutoRun", true))
            services.AddHostedService<IysWorker>();
        return services;
    }

    /// <summary>Sayfa özeti: kısa ayrıntı, hareket ve işlemdeki kayıt sayıları.</summary>
    private static async Task<object> ShapeAsync(AppDbContext db, IysService iys, IysConfig? c, CancellationToken ct)
    {
        // The 60 newest submissions, projected to flat fields so no Owner navigation is loaded.
        var list = await db.IysSubmissions.AsNoTracking()
            .OrderByDescending(s => s.CreatedAtUtc).Take(60)
            .Select(s => new
            {
                s.Id, s.Direction, s.OwnerId, s.OwnerName, s.Recipient, s.Type, s.Status,
                s.Source, s.ConsentAtUtc, s.State, s.Error, s.Attempts, s.TransactionId, s.SentAtUtc
            })
            .ToListAsync(ct);

        // Grouped counting runs over all submissions, not only the 60 listed, so the totals can
        // exceed the list length.
        var counts = await db.IysSubmissions.AsNoTracking()
            .GroupBy(s => new { s.Direction, s.State })
            .Select(g => new { g.Key.Direction, g.Key.State, n = g.Count() })
            .ToListAsync(ct);
        // Sums the matching groups, giving 0 when a direction/state pair has no rows, e.g. no
        // "Hata" rows yields error = 0.
        int C(string direction, string state) =>
            counts.Where(x => x.Direction == direction && x.State == state).Sum(x => x.n);

        // Codes of 0 or less are reported as null, the password is exposed only as hasPassword,
        // and testBaseUrl is blanked unless custom URLs are allowed.
        return new
        {
            configured = c is not null,
            enabled = c?.Enabled ?? false,
            sandbox = c?.Sandbox ?? true,
            iysCode = c is null || c.IysCode <= 0 ? null : (long?)c.IysCode,
            brandCode = c is null || c.BrandCode <= 0 ? null : (long?)c.BrandCode,
            username = c?.Username ?? "",
            hasPassword = !string.IsNullOrEmpty(c?.PasswordProtected),
            includeCall = c?.IncludeCall ?? false,
            includeEmail = c?.IncludeEmail ?? false,
            version = c is null ? (long?)null : c.Version,
            allowsCustomUrl = iys.AllowsCustomUrl,
            testBaseUrl = iys.AllowsCustomUrl ? c?.TestBaseUrl ?? "" : "",
            readyToSend = c is null ? null : iys.Problem(c),
            lastSyncAt = c?.LastSyncAtUtc,
            lastError = c?.LastSyncError,
            outbox = new { pending = C("Giden", "Bekliyor"), done = C("Giden", "İşlendi"), error = C("Giden", "Hata"), skipped = C("Giden", "Atlandı") },
            inboundDone = counts.Where(x => x.Direction == "Gelen").Sum(x => x.n),
            submissions = list
        };
    }

    /// <summary>Var olan bağlantının ayarlarını kısmen günceller — yalnızca üzerinde durulanlar.</summary>
    public sealed record ConfigRequest(
        bool? Enabled, bool? Sandbox,
        long? IysCode, long? BrandCode, string? Username, string? Password,
        bool? IncludeCall, bool? IncludeEmail, string? TestBaseUrl, long? Version);

    /// <summary>
    /// Every route below requires the "settings.manage" permission.
    /// </summary>
    public static void MapIys(this RouteGroupBuilder api)
    {
        // --- Özet.
        api.MapGet("/iys", async (AppDbContext db, IysService iys, CancellationToken ct) =>
        {
            // With no config row, ShapeAsync receives null and reports configured = false.
            var c = await db.IysConfigs.AsNoTracking().FirstOrDefaultAsync(ct);
            return Results.Ok(await ShapeAsync(db, iys, c, ct));
        }).Requires("settings.manage");

        // --- Bağlantı bilgileri (sandbox veya üretim).
        api.MapPut("/iys/config", async (ConfigRequest req, AppDbContext db, IysService iys, CancellationToken ct) =>
        {
            // Loaded with tracking so the edits below are saved; absent a row a new one is created
            // and added before saving.
            var config = await db.IysConfigs.FirstOrDefaultAsync(ct);
            var creating = config is null;
            config ??= new IysConfig();
            // Replacing the original Version with the client's value makes EF Core treat the
            // version the client last read as the property's "before" value when saving.
            if (!creating && req.Version is { } ver)
                db.Entry(config).Property(c => c.Version).OriginalValue = ver;

            // Null codes pass; negative values or more than 8 digits, e.g. 123456789, are rejected
            // before anything is changed.
            if (req.IysCode is < 0 or > 99999999 || req.BrandCode is < 0 or > 99999999)
                return AuthExtensions.Bad("İYS ve marka numarası en çok 8 haneli olabilir.");
            if (req.Username?.Trim().Length > 120)
                return AuthExtensions.Bad("Kullanıcı adı çok uzun.");

            // Must be computed before the assignments below, otherwise the request would always
            // equal the stored values; any change of İYS code, brand code or sandbox flag counts.
            var cred = (req.IysCode is { } ic && ic != config.IysCode)
                       || (req.BrandCode is { } bc && bc != config.BrandCode)
                       || (req.Sandbox is { } sb && sb != config.Sandbox);

            // Null request fields leave the stored value untouched, making this a partial update.
            if (req.Enabled is { } en) config.Enabled = en;
            if (req.Sandbox is { } sx) config.Sandbox = sx;
            if (req.IysCode is { } code) config.IysCode = code;
            if (req.BrandCode is { } brand) config.BrandCode = brand;
            // An empty or whitespace-only username clears the stored one.
            if (req.Username is not null)
                config.Username = req.Username.Trim();
            // An empty or null password keeps the existing protected password, so a blank password
            // field never erases it.
            if (!string.IsNullOrEmpty(req.Password))
                config.PasswordProtected = iys.Protect(req.Password);   // şifre asla düz saklanmaz
            if (req.IncludeCall is { } ic2) config.IncludeCall = ic2;
            if (req.IncludeEmail is { } im) config.IncludeEmail = im;

            // When custom URLs are not allowed, a supplied TestBaseUrl is ignored without an
            // error.
            if (iys.AllowsCustomUrl && req.TestBaseUrl is not null)
            {
                var url = req.TestBaseUrl.Trim();
                if (url.Length > 0 && (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !u.IsLoopback))
                    return AuthExtensions.Bad("Deneme adresi yalnızca bu bilgisayarı (localhost) gösterebilir.");
                config.TestBaseUrl = url.Length == 0 ? null : url;
            }

            // Ortam veya hesap değişince hareketler baştan çekilir.
            if (cred) config.PullAfter = null;

            // Completeness is enforced only for an enabled connection, so an incomplete config can
            // be saved while disabled; returning here skips SaveChangesAsync, so none of the edits
            // persist.
            if (config.Enabled && iys.Problem(config) is { } problem)
                return AuthExtensions.Bad(problem);

            if (creating) db.IysConfigs.Add(config);
            db.Log("Güncelleme", "İYS", config.Id,
                $"İYS {(config.Enabled ? "açık" : "kapalı")} · {(config.Sandbox ? "test ortamı" : "canlı ortam")} · İYS no {config.IysCode} · marka {config.BrandCode}");
            await db.SaveChangesAsync(ct);
            // The tracked config is passed in, so the response reflects the values just saved.
            return Results.Ok(await ShapeAsync(db, iys, config, ct));
        }).Requires("settings.manage");

        // --- Bağlantı sınaması.
        api.MapPost("/iys/test", async (AppDbContext db, IysService iys, CancellationToken ct) =>
        {
            var c = await db.IysConfigs.AsNoTracking().FirstOrDefaultAsync(ct);
            // A failed verification still returns 200 with ok = false and the service's message.
            if (c is null) return AuthExtensions.Bad("Önce İYS bilgilerini kaydedin.");
            var (ok, message) = await iys.VerifyAsync(c, ct);
            return Results.Ok(new { ok, message });
        }).Requires("settings.manage");

        // --- Şimdi bir eşitleme turu.
        api.MapPost("/iys/sync", async (AppDbContext db, IysService iys, CancellationToken ct) =>
        {
            // Read with tracking so whatever SyncAsync changes on this context is persisted by the
            // SaveChangesAsync below, together with the log entry.
            var config = await db.IysConfigs.FirstOrDefaultAsync(ct);
            if (config is null || !config.Enabled)
                return AuthExtensions.Bad("İYS bağlantısı açık değil.");

            var (sent, failed, skipped, pulled, prepared, detail) = await iys.SyncAsync(db, config, ct);
            db.Log("Eşitleme", "İYS", config.Id,
                $"{sent} gönderildi, {failed} hata, {skipped} atlandı, {pulled} hareket çekildi, {prepared} sahibe işlendi");
            await db.SaveChangesAsync(ct);
            return Results.Ok(new { sent, failed, skipped, pulled, prepared, message = detail });
        }).Requires("settings.manage");

        // --- Hatalı gönderimi yeniden kuyruğa al.
        api.MapPost("/iys/submissions/{id:guid}/retry", async (Guid id, AppDbContext db, CancellationToken ct) =>
        {
            // Owner is included so the recipient can be rebuilt from the owner's current contact
            // details.
            var s = await db.IysSubmissions.Include(x => x.Owner).FirstOrDefaultAsync(x => x.Id == id, ct);
            if (s is null) return AuthExtensions.Missing("Gönderim");
            // Incoming rows and any state other than "Hata" get a conflict response.
            if (s.Direction != "Giden" || s.State != "Hata")
                return AuthExtensions.Conflict("Yalnızca hata almış gönderim yeniden denenebilir.");
            // Telefon veya e-posta değişmiş olabilir — yeniden hazırlanır.
            if (s.Owner is { } o && IysSource.Recipient(o, s.Type) is { } current)
                s.Recipient = current;
            // Returning to "Bekliyor" with Attempts reset to 0 and Error cleared puts the row back
            // in the pending count as a fresh attempt.
            s.State = "Bekliyor";
            s.Attempts = 0;
            s.Error = null;
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        }).Requires("settings.manage");
    }
}
