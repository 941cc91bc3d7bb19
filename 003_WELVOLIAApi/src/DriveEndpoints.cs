using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace WELVOLIA.Api;

/// <summary>
/// Google Drive'a isteğe bağlı yedekleme: tarayıcı ile OAuth bağlantısı, otomatik senkron ayarı,
/// elle senkron, geri yükleme ve listede yerel/uzak fark gösterimi.
/// </summary>
public static class DriveEndpoints
{
    /// <summary>
    /// Registers the Drive plumbing. DriveService and Maintenance are singletons, so the middleware
    /// below and the restore endpoint resolve the same Maintenance instance and share its restoring
    /// flag and request counter.
    /// </summary>
    public static IServiceCollection AddDrive(this IServiceCollection services)
    {
        // The named client gets a 30-minute timeout instead of HttpClient's default 100 seconds,
        // so large backup transfers are not cut off partway.
        services.AddHttpClient("drive", c => c.Timeout = TimeSpan.FromMinutes(30));
        services.AddSingleton<DriveService>();
        services.AddSingleton<Maintenance>();
        return services;
    }

    /// <summary>
    /// Bakım modu: geri yükleme sürerken API istekleri 503 ile karşılanır; diğer API istekleri
    /// sürdükleri boyunca <see cref="Maintenance"/> sayacında tutulur.
    /// </summary>
    public static void UseMaintenance(this WebApplication app)
    {
        // Inline middleware. It only affects endpoints that run after it in the pipeline, so it
        // must be registered before the API routes.
        app.Use(async (ctx, next) =>
        {
            var maintenance = ctx.RequestServices.GetRequiredService<Maintenance>();
            // Bakım modunda yalnız API reddedilir; açılışta SPA'ya düşen sürüm kontrolü/yenile istemeyelim.
            if (!ctx.Request.Path.StartsWithSegments("/api"))
            {
                await next();
                return;
            }
            // While a restore is running, the request is answered here without calling next:
            // status 503 with Retry-After of 5 seconds and a JSON message.
            if (maintenance.Restoring)
            {
                ctx.Response.StatusCode = 503;
                ctx.Response.Headers.RetryAfter = "5";
                await ctx.Response.WriteAsJsonAsync(new { message = "Yedek geri yükleniyor; birkaç saniye sonra yeniden deneyin." });
                return;
            }
            // Enter and Leave bracket every API request. The finally block keeps the counter
            // balanced when a downstream handler throws or the request is cancelled.
            maintenance.Enter();
            try { await next(); }
            finally { maintenance.Leave(); }
        });
    }

    /// <summary>Bu sunucu için Google'a bildirilecek tek yönlendirme adresi.</summary>
    static string Redirect(HttpContext http, IConfiguration configuration) =>
        configuration["GoogleDrive:RedirectUri"] is { Length: > 0 } configured
            ? configured
            : (http.Request.Headers.Origin.ToString() is { Length: > 0 } origin
                ? origin.TrimEnd('/')
                : $"{http.Request.Scheme}://{http.Request.Host}") + "/api/v1/backups/drive/callback";

    /// <summary>
    /// Builds the settings payload shared by the GET and PUT endpoints. It reads the stored Drive
    /// settings and, only when listFiles is true and an account is connected, lists the backup
    /// folder. A DriveException from listing is not rethrown; its message becomes lastError, so the
    /// page still loads.
    /// </summary>
    static async Task<object> ShapeAsync(AppDbContext db, DriveService drive, BackupService backups,
        HttpContext http, IConfiguration configuration, Guid tenantId, bool listFiles, CancellationToken ct)
    {
        var s = await drive.ReadAsync(db, ct);
        var files = new List<DriveService.DriveFile>();
        string? listProblem = null;
        if (listFiles && s.Connected)
        {
            // EnsureFolderAsync resolves the backup folder id first, and ListAsync then lists that
            // folder.
            try { files = await drive.ListAsync(s, tenantId, await drive.EnsureFolderAsync(s, tenantId, ct), ct); }
            catch (DriveService.DriveException e) { listProblem = e.Message; }
        }
        // Local and remote backups are matched by file name only.
        var local = backups.List().Select(f => f.Name).ToHashSet();
        var remote = files.Select(f => f.Name).ToHashSet();
        // A client id that comes from server configuration is returned as an empty string. The
        // secret is never returned, only whether one is stored.
        return new
        {
            configured = s.Configured,
            fromConfig = s.ClientFromConfig,
            clientId = s.ClientFromConfig ? "" : s.ClientId,
            clientSecretSet = !string.IsNullOrEmpty(s.ClientSecret),
            connected = s.Connected,
            account = s.Connected ? s.Email : null,
            auto = s.Auto,
            keep = s.Keep,
            keepOptions = DriveService.KeepOptions,
            folderName = "WELVOLIA Yedekleri",
            lastSyncUtc = s.LastSyncUtc,
            lastError = listProblem ?? s.LastError,
            redirectUri = Redirect(http, configuration),
            testOverride = drive.AllowsTestUrl,
            testBaseUrl = s.TestBase ?? "",
            pending = s.Connected && listProblem is null ? local.Count(n => !remote.Contains(n)) : 0,
            files = files.Select(f => new
            {
                id = f.Id, name = f.Name, size = f.Size, createdAtUtc = f.CreatedAtUtc,
                local = local.Contains(f.Name),
                type = f.Name.Contains("-otomatik") ? "Otomatik" : "Elle",
            }),
        };
    }

    /// <summary>
    /// Renders the standalone page shown in the OAuth tab. The $$ raw string keeps single braces in
    /// the CSS literal, and only {{ }} interpolates. Title, message and returnTo are HTML-encoded.
    /// </summary>
    static string Page(string title, string message, string? returnTo, bool ok)
    {
        // A green accent marks success and a red one marks failure.
        var accent = ok ? "#0f8f86" : "#d2554d";
        return $$"""
<!doctype html><html lang="tr"><head><meta charset="utf-8"><title>{{WebUtility.HtmlEncode(title)}}</title><meta name="viewport" content="width=device-width, initial-scale=1">
<style>body{font-family:"Segoe UI",system-ui,sans-serif;background:#f3f6fa;color:#10243a;display:grid;place-items:center;min-height:100vh;margin:0}main{background:#fff;border-radius:18px;padding:34px 38px;max-width:460px;box-shadow:0 18px 50px #10243a1f;border-top:4px solid {{accent}}}h1{font-size:21px;margin:0 0 8px}p{margin:0 0 18px;color:#5b6b7c;line-height:1.55}a{display:inline-block;padding:10px 18px;border-radius:10px;background:#0f8f86;color:#fff;font-weight:700;text-decoration:none}</style></head>
<body><main><h1>{{WebUtility.HtmlEncode(title)}}</h1><p>{{WebUtility.HtmlEncode(message)}}</p>{{(returnTo is null ? "<p>Bu sekmeyi kapatıp programa dönebilirsiniz.</p>" : $"<a href=\"{WebUtility.HtmlEncode(returnTo)}\">Ayarlara Dön</a>")}}</main></body></html>
""";
    }

    public static void MapDrive(this RouteGroupBuilder api, RouteGroupBuilder open)
    {
        // A request with no tenant falls back to Guid.Empty. The same fallback is used by every
        // endpoint below.
        api.MapGet("/backups/drive", async (HttpContext http, AppDbContext db, DriveService drive, BackupService backups,
            ICurrentUser current, IConfiguration configuration, CancellationToken ct) =>
                Results.Ok(await ShapeAsync(db, drive, backups, http, configuration, current.TenantId ?? Guid.Empty, true, ct)))
            .Requires("settings.manage");

        // Partial update: a null field leaves the stored value unchanged. All writes are staged
        // and committed together at the final SaveChangesAsync.
        api.MapPut("/backups/drive/settings", async (SettingsRequest req, HttpContext http, AppDbContext db, DriveService drive, BackupService backups,
            ICurrentUser current, IConfiguration configuration, CancellationToken ct) =>
        {
            var blocked = await BackupEndpoints.BlockAsync(db, backups);
            if (blocked is not null) return Bad(blocked);
            var s = await drive.ReadAsync(db, ct);
            // Keep is validated against KeepOptions before any setting is written.
            if (req.Keep is int k && !DriveService.KeepOptions.Contains(k)) return Bad("Geçersiz saklama sayısı.");
            // Client fields are processed only when ClientId is sent or a non-empty secret is
            // sent. A null ClientId keeps the stored id, and an empty secret keeps the stored
            // secret.
            if (req.ClientId is not null || !string.IsNullOrEmpty(req.ClientSecret))
            {
                if (s.ClientFromConfig) return Bad("Google uygulama kimliği sunucu yapılandırmasında tanımlı; buradan değiştirilemez.");
                var id = (req.ClientId ?? s.ClientId).Trim();
                // An empty id is accepted. A non-empty id must end with the Google client suffix
                // and be at most 200 characters, except that the suffix check is skipped when test
                // URLs are allowed.
                if (id.Length > 200 || (id.Length > 0 && !id.EndsWith(".apps.googleusercontent.com") && !drive.AllowsTestUrl))
                    return Bad("İstemci kimliği “….apps.googleusercontent.com” biçiminde olmalı.");
                if (id != s.ClientId && s.Connected)
                {   // Farklı OAuth istemcisi eski yenileme anahtarını kabul etmez; yeniden bağlanmalı.
                    await DriveService.SetAsync(db, "drive.refresh", null, ct);
                    await DriveService.SetAsync(db, "drive.email", null, ct);
                    await DriveService.SetAsync(db, "drive.folderId", null, ct);
                }
                await DriveService.SetAsync(db, "drive.clientId", id, ct);
                if (!string.IsNullOrEmpty(req.ClientSecret))
                    await DriveService.SetAsync(db, "drive.clientSecret", drive.Protect(req.ClientSecret.Trim()), ct);
                db.Log("Güncelleme", "Google Drive", "-", "Google uygulama kimliği güncellendi");
            }
            // Auto is stored as "1" or "0" and Keep as its decimal string.
            if (req.Auto is bool auto) await DriveService.SetAsync(db, "drive.auto", auto ? "1" : "0", ct);
            if (req.Keep is int keep) await DriveService.SetAsync(db, "drive.keep", keep.ToString(), ct);
            if (drive.AllowsTestUrl && req.TestBaseUrl is not null)
            {   // Gizlilik: test adresi yalnız bu bilgisayarı gösterebilir.
                var baseUrl = req.TestBaseUrl.Trim().TrimEnd('/');
                if (baseUrl.Length > 0 && (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var u) || !u.IsLoopback))
                    return Bad("Deneme adresi yalnızca bu bilgisayarı (localhost) gösterebilir.");
                await DriveService.SetAsync(db, "drive.testBase", baseUrl.Length == 0 ? null : baseUrl, ct);
            }
            await db.SaveChangesAsync(ct);
            // The response is rebuilt without listing Drive files, so saving settings makes no
            // Drive request.
            return Results.Ok(await ShapeAsync(db, drive, backups, http, configuration, current.TenantId ?? Guid.Empty, false, ct));
        }).Requires("settings.manage");

        // Bağlantı isteği oluşturur; Ayarlar bunu yeni sekmede açar. Google'dan dönüşü /drive/callback karşılar.
        api.MapPost("/backups/drive/connect", async (ConnectRequest req, HttpContext http, AppDbContext db, DriveService drive,
            BackupService backups, ICurrentUser current, IConfiguration configuration, CancellationToken ct) =>
        {
            var blocked = await BackupEndpoints.BlockAsync(db, backups);
            if (blocked is not null) return Bad(blocked);
            var s = await drive.ReadAsync(db, ct);
            // A client id and secret must be configured before an authorization URL can be built.
            if (!s.Configured) return Bad("Önce Google uygulama kimliği ve gizli anahtarı girilmeli.");
            // Yalnız boş hedef ya da "/" ile başlayan yollu SPA hedefi kabul edilir; hedef Origin başlığına eklenir.
            string? returnUrl = http.Request.Headers.Origin.ToString() is { Length: > 0 } o
                && req.ReturnTo is { Length: > 0 } rt && rt.StartsWith('/') && !rt.StartsWith("//")
                    ? o.TrimEnd('/') + rt : null;
            // BeginConnect receives the tenant, the redirect address and the return URL, and
            // returns the URL the settings page opens. The callback later reuses the redirect
            // stored with the state for the code exchange, because OAuth requires it to match the
            // one used in the authorization request.
            return Results.Ok(new { url = drive.BeginConnect(s, current.TenantId ?? Guid.Empty, Redirect(http, configuration), returnUrl) });
        }).Requires("settings.manage");

        // Açık grupta: istek, bağlantı başlatılırken verilen state değeriyle eşleştirilir; state tek kullanımlıktır.
        open.MapGet("/backups/drive/callback", async (string? code, string? state, string? error, AppDbContext db, DriveService drive, CurrentUser current, CancellationToken ct) =>
        {
            // If TakeState yields nothing (unknown, expired or already used), a 400 page is
            // returned with no link back, because the return URL is unknown.
            if (drive.TakeState(state) is not (var tenant, var redirect, var back))
                return Results.Content(Page("Bağlantı tamamlanamadı", "Bu bağlantı isteğinin süresi dolmuş ya da daha önce kullanılmış. Ayarlar'dan yeniden başlatın.", null, false), "text/html; charset=utf-8", statusCode: 400);
            // A Google error, or a missing code, produces a failure page with a link back and
            // default status 200.
            if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code))
                return Results.Content(Page("Google Drive bağlanmadı",
                    error == "access_denied" ? "Google'da izin verilmedi. İsterseniz Ayarlar'dan yeniden deneyin." : "Google bir hata bildirdi: " + error,
                    back, false), "text/html; charset=utf-8");

            // The tenant recovered from state is assigned before any database work, since this
            // request has no sign-in of its own.
            current.Override = tenant;
            var s = await drive.ReadAsync(db, ct);
            try
            {
                // Exchanges the code for a refresh token and the account email. The cached folder
                // id is cleared because the newly connected account may differ, and any previous
                // error is reset.
                var (refresh, email) = await drive.ExchangeAsync(s, tenant, code, redirect, ct);
                await DriveService.SetAsync(db, "drive.refresh", drive.Protect(refresh), ct);
                await DriveService.SetAsync(db, "drive.email", email, ct);
                await DriveService.SetAsync(db, "drive.folderId", null, ct);
                await DriveService.SetAsync(db, "drive.lastError", null, ct);
                // The audit row is added directly with an explicit tenant, and "Google Drive" is
                // recorded as the user name.
                db.Audit.Add(new() { TenantId = tenant, UserName = "Google Drive", Action = "Bağlantı",
                    EntityType = "Google Drive", EntityId = "-", Summary = "Google Drive bağlandı" + (email is null ? "" : ": " + email) });
                await db.SaveChangesAsync(ct);
                return Results.Content(Page("Google Drive bağlandı",
                    (email ?? "Hesabınız") + " bağlandı. Yedekler bu hesaptaki “WELVOLIA Yedekleri” klasörüne gönderilecek; hesapta önceki yedekler varsa Ayarlar'da listelenir.",
                    back, true), "text/html; charset=utf-8");
            }
            catch (DriveService.DriveException e)
            {
                // On failure SaveChangesAsync is not reached, and the exception message is shown
                // on the page.
                return Results.Content(Page("Google Drive bağlanmadı", e.Message, back, false), "text/html; charset=utf-8");
            }
        });

        api.MapPost("/backups/drive/sync", async (AppDbContext db, DriveService drive, BackupService backups, ICurrentUser current, CancellationToken ct) =>
        {
            var blocked = await BackupEndpoints.BlockAsync(db, backups);
            if (blocked is not null) return Bad(blocked);
            // The result tuple is returned to the client as is.
            var (uploaded, removed, message) = await drive.SyncAsync(db, backups, current.TenantId ?? Guid.Empty, ct);
            return Results.Ok(new { uploaded, removed, message });
        }).Requires("settings.manage");

        api.MapPost("/backups/drive/restore", async (RestoreRequest req, AppDbContext db, DriveService drive, BackupService backups,
            CurrentUser current, Maintenance maintenance, CancellationToken ct) =>
        {
            var blocked = await BackupEndpoints.BlockAsync(db, backups);
            if (blocked is not null) return Bad(blocked);
            // Restore proceeds only when Confirm is exactly "EVET".
            if (req.Confirm != "EVET") return Bad("Geri yüklemeyi onaylamak için EVET yazın.");
            var tenant = current.TenantId ?? Guid.Empty;
            var s = await drive.ReadAsync(db, ct);
            if (!s.Connected) return Bad("Google Drive bağlı değil.");
            try
            {
                // The requested id is looked up in the backup folder listing. An id not found
                // there gets a Missing response, and Drive failures are mapped to Conflict.
                var files = await drive.ListAsync(s, tenant, await drive.EnsureFolderAsync(s, tenant, ct), ct);
                var file = files.FirstOrDefault(f => f.Id == req.FileId);
                if (file is null) return Missing("Yedek");
                // RestoreAsync also receives the Maintenance instance and the current user. The
                // name it returns is reported as safetyBackup.
                var name = await drive.RestoreAsync(db, backups, current, maintenance, tenant, file, ct);
                return Results.Ok(new { restored = file.Name, safetyBackup = name, message = "Yedek geri yüklendi. Yedeğin alındığı andaki kullanıcı adı ve şifrenizle yeniden giriş yapın." });
            }
            catch (DriveService.DriveException e) { return Conflict(e.Message); }
        }).Requires("settings.manage");

        // Disconnect skips the BlockAsync check. It revokes first, then clears the account-related
        // keys. Client id, secret, auto and keep settings remain.
        api.MapDelete("/backups/drive", async (AppDbContext db, DriveService drive, CancellationToken ct) =>
        {
            var s = await drive.ReadAsync(db, ct);
            await drive.RevokeAsync(s, ct);
            foreach (var k in new[] { "drive.refresh", "drive.email", "drive.folderId", "drive.lastError", "drive.lastSyncUtc" })
                await DriveService.SetAsync(db, k, null, ct);
            // s was read before the keys were cleared, so the email of the disconnected account is
            // still available for the log.
            db.Log("Bağlantı kesme", "Google Drive", "-", "Google Drive bağlantısı kesildi" + (s.Email is null ? "" : ": " + s.Email));
            await db.SaveChangesAsync(ct);
            return Results.NoContent();
        }).Requires("settings.manage");
    }

    /// <summary>
    /// Request bodies. A null field means "no change" in the settings endpoint.
    /// </summary>
    public sealed record SettingsRequest(string? ClientId, string? ClientSecret, bool? Auto, int? Keep, string? TestBaseUrl);
    public sealed record ConnectRequest(string? ReturnTo);
    public sealed record RestoreRequest(string? FileId, string? Confirm);
}
