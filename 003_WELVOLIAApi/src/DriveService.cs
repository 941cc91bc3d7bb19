/*
 * Connects a tenant to Google Drive through an OAuth authorization-code flow, then uses that link
 * to copy local backup archives into one Drive folder, prune old copies there and restore data
 * from a chosen copy. ReadAsync builds a State snapshot from the drive.* settings, configuration
 * and decrypted secrets, and every other public call takes that snapshot as input. Settings are
 * written through SetAsync and saved by the caller, except in SyncAsync, which saves them itself.
 * BeginConnect must run before TakeState and ExchangeAsync, which together turn the OAuth callback
 * into a refresh token. Three in-memory dictionaries, shared by all requests on this instance,
 * hold pending OAuth states, access tokens per tenant and folder ids per tenant; restore and
 * revoke drop these caches.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>
/// Google Drive istemcisi: OAuth bağlantısı, "WELVOLIA Yedekleri" klasörüne yükleme, listeleme,
/// eski yedeklerin budanması ve geri yükleme. Ayarlar ClinicSetting "drive.*" anahtarlarında durur.
/// </summary>
public sealed class DriveService(IHttpClientFactory clients, IConfiguration configuration,
    IDataProtectionProvider protection, IHostEnvironment environment)
{
    /// <summary>
    /// Shared with BackupService; ReadAsync accepts a stored drive.keep only if it is one of these
    /// values.
    /// </summary>
    public static readonly int[] KeepOptions = BackupService.KeepOptions;
    private const string FolderName = "WELVOLIA Yedekleri";
    private const string FolderMime = "application/vnd.google-apps.folder";

    /// <summary>
    /// The purpose string keeps these ciphertexts apart from other protectors, so only this
    /// protector can read back what Protect produced.
    /// </summary>
    private readonly IDataProtector _protector = protection.CreateProtector("WELVOLIA.Drive.Secrets.v1");
    /// <summary>
    /// Pending OAuth states keyed by the random state value, each holding the tenant, the redirect
    /// URI sent to Google, an optional page to return to and an expiry time.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Guid Tenant, string Redirect, string? ReturnTo, DateTime Until)> _states = new();
    /// <summary>
    /// Access tokens per tenant, each with the shortened expiry after which it is no longer reused;
    /// filled by AccessAsync and ExchangeAsync.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (string Token, DateTime Until)> _access = new();
    /// <summary>
    /// Folder ids found or created by EnsureFolderAsync, used while drive.folderId is not yet
    /// stored.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _folders = new();

    /// <summary>
    /// Configured needs both a client id and a secret, Connected also needs a readable refresh
    /// token, and TestBase is null outside development.
    /// </summary>
    public sealed record State(bool Configured, bool ClientFromConfig, string ClientId, string? ClientSecret,
        bool Connected, string? Email, bool Auto, int Keep, DateTime? LastSyncUtc, string? LastError, string? TestBase,
        string? Refresh, string? FolderId);

    /// <summary>
    /// Size and CreatedAtUtc are null when Drive leaves them out or they cannot be parsed.
    /// </summary>
    public sealed record DriveFile(string Id, string Name, long? Size, DateTime? CreatedAtUtc);

    /// <summary>
    /// Carries the user-facing message; SyncAsync turns it into its Problem result.
    /// </summary>
    public sealed class DriveException(string message) : Exception(message);

    /// <summary>Deneme adresi (yalnız localhost; kaydederken denetlenir) geliştirme ortamında kullanılır.</summary>
    public bool AllowsTestUrl => environment.IsDevelopment();

    /// <summary>
    /// Used for the values stored in drive.clientSecret and drive.refresh, which Unprotect reads
    /// back.
    /// </summary>
    public string Protect(string value) => _protector.Protect(value);

    /// <summary>
    /// Returns null both for a missing value and for ciphertext that no longer decrypts, so an
    /// unreadable secret reads as not set instead of throwing.
    /// </summary>
    private string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        try { return _protector.Unprotect(stored); }
        catch (CryptographicException) { return null; }
    }

    public async Task<State> ReadAsync(AppDbContext db, CancellationToken ct)
    {
        // Loads every drive.* row in one query; the rest of the method reads only from this
        // dictionary.
        var s = await db.Settings.Where(x => x.Key.StartsWith("drive.")).ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        // Empty stored values count as missing.
        string? Get(string key) => s.GetValueOrDefault(key) is { Length: > 0 } v ? v : null;
        // A client id in configuration wins, and then the secret also comes from configuration, so
        // id and secret never come from different sources.
        var fromConfig = configuration["GoogleDrive:ClientId"] is { Length: > 0 };
        var clientId = fromConfig ? configuration["GoogleDrive:ClientId"]! : Get("drive.clientId") ?? "";
        var secret = fromConfig ? configuration["GoogleDrive:ClientSecret"] : Unprotect(Get("drive.clientSecret"));
        // If the stored secret cannot be decrypted, secret is null and the service reports itself
        // as not configured.
        var configured = clientId.Length > 0 && !string.IsNullOrEmpty(secret);
        var refresh = Unprotect(Get("drive.refresh"));
        // Example: a stored "abc", or a number not in KeepOptions, falls back to
        // BackupService.DefaultKeep.
        var keep = int.TryParse(Get("drive.keep"), out var k) && KeepOptions.Contains(k) ? k : BackupService.DefaultKeep;
        // The stored round-trip "O" text is read as UTC; anything that does not parse gives null.
        DateTime? last = DateTime.TryParse(Get("drive.lastSyncUtc"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;
        // Auto sync is on unless drive.auto is exactly "0", so a missing row means enabled.
        return new State(configured, fromConfig, clientId, secret, configured && refresh is not null, Get("drive.email"),
            Get("drive.auto") != "0", keep, last, Get("drive.lastError"), AllowsTestUrl ? Get("drive.testBase") : null,
            refresh, Get("drive.folderId"));
    }

    /// <summary>Ayarı yazar (null ise siler); kaydetmez.</summary>
    public static async Task SetAsync(AppDbContext db, string key, string? value, CancellationToken ct)
    {
        // Passing null removes the row, which is how SyncAsync clears drive.lastError after a
        // successful run.
        var row = await db.Settings.FirstOrDefaultAsync(x => x.Key == key, ct);
        if (value is null) { if (row is not null) db.Settings.Remove(row); }
        else if (row is null) db.Settings.Add(new ClinicSetting { Key = key, Value = value });
        else row.Value = value;
    }

    // Google adresleri; deneme adresi verilmişse hepsi onun altında aynı yollarla.
    private static string AuthUrl(State s) => (s.TestBase ?? "https://accounts.google.com") + "/o/oauth2/v2/auth";
    /// <summary>
    /// TestBase comes from State, so it can only be set in development (see ReadAsync).
    /// </summary>
    private static string TokenUrl(State s) => (s.TestBase ?? "https://oauth2.googleapis.com") + "/token";
    private static string RevokeUrl(State s) => (s.TestBase ?? "https://oauth2.googleapis.com") + "/revoke";
    private static string Api(State s) => (s.TestBase ?? "https://www.googleapis.com") + "/drive/v3";
    private static string Upload(State s) => (s.TestBase ?? "https://www.googleapis.com") + "/upload/drive/v3";

    public string BeginConnect(State s, Guid tenant, string redirectUri, string? returnUrl)
    {
        // 24 random bytes give a 48-character hex value that ties the callback to this request.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // Expired states are pruned on each new connect, so abandoned attempts do not pile up.
        foreach (var old in _states.Where(x => x.Value.Until < DateTime.UtcNow)) _states.TryRemove(old.Key, out _);
        // The state is valid for 15 minutes; TakeState rejects it after that.
        _states[state] = (tenant, redirectUri, returnUrl, DateTime.UtcNow.AddMinutes(15));
        // access_type=offline with prompt=consent asks for a refresh token on every consent, which
        // ExchangeAsync requires; the drive.file scope limits access to files the app creates or
        // opens.
        return AuthUrl(s) + "?" + string.Join("&", new Dictionary<string, string>
        {
            ["client_id"] = s.ClientId, ["redirect_uri"] = redirectUri, ["response_type"] = "code",
            ["scope"] = "https://www.googleapis.com/auth/drive.file email", ["access_type"] = "offline",
            ["prompt"] = "consent", ["state"] = state,
        }.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
    }

    /// <summary>
    /// A state works only once: it is removed even when expired, and an unknown, reused or expired
    /// state gives null.
    /// </summary>
    public (Guid Tenant, string Redirect, string? ReturnTo)? TakeState(string? state) =>
        state is not null && _states.TryRemove(state, out var v) && v.Until > DateTime.UtcNow
            ? (v.Tenant, v.Redirect, v.ReturnTo) : null;

    private HttpClient Http => clients.CreateClient("drive");

    /// <summary>
    /// Turns transport failures and non-success responses into DriveException and returns the
    /// parsed body on success; an empty or non-JSON success body comes back as a default
    /// JsonElement whose ValueKind is Undefined.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        // A timeout shows up as TaskCanceledException; only one not caused by the caller's token
        // becomes DriveException, so real cancellation still propagates.
        try { response = await Http.SendAsync(request, ct); }
        catch (HttpRequestException) { throw new DriveException("Google Drive'a ulaşılamadı."); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new DriveException("Google Drive zamanında yanıt vermedi."); }
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            JsonElement json = default;
            // Clone detaches the root from the JsonDocument so it stays usable after this method
            // returns.
            try { if (body.Length > 0) json = JsonDocument.Parse(body).RootElement.Clone(); } catch (JsonException) { }
            if (response.IsSuccessStatusCode) return json;
            // The token endpoint reports "error" as a string, while the Drive API reports an
            // object with "message"; both shapes are read here.
            var error = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var e)
                ? e.ValueKind == JsonValueKind.String ? e.GetString() : e.TryGetProperty("message", out var m) ? m.GetString() : null
                : null;
            // Example: a revoked refresh token gives "invalid_grant" and the reconnect message; a
            // 404 whose error message is "File not found" gives "(404: File not found)".
            throw new DriveException(error == "invalid_grant"
                ? "Google Drive izni geri alınmış ya da süresi dolmuş; Ayarlar'dan yeniden bağlayın."
                : $"Google Drive isteği başarısız ({(int)response.StatusCode}{(error is null ? "" : ": " + error)}).");
        }
    }

    /// <summary>
    /// Adds the client credentials to the given dictionary in place before posting it as a form.
    /// </summary>
    private async Task<JsonElement> TokenAsync(State s, Dictionary<string, string> form, CancellationToken ct)
    {
        form["client_id"] = s.ClientId;
        form["client_secret"] = s.ClientSecret ?? "";
        return await SendAsync(new HttpRequestMessage(HttpMethod.Post, TokenUrl(s)) { Content = new FormUrlEncodedContent(form) }, ct);
    }

    private async Task<string> AccessAsync(State s, Guid tenant, CancellationToken ct)
    {
        // A cached token is reused until its shortened expiry passes.
        if (_access.TryGetValue(tenant, out var cached) && cached.Until > DateTime.UtcNow) return cached.Token;
        // Without a refresh token no new access token can be fetched.
        if (s.Refresh is null) throw new DriveException("Google Drive bağlı değil.");
        var json = await TokenAsync(s, new() { ["grant_type"] = "refresh_token", ["refresh_token"] = s.Refresh }, ct);
        var token = json.GetProperty("access_token").GetString()!;
        var ttl = json.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var n) ? n : 3600;
        // The cache lifetime is two minutes shorter than the token's, with a 60-second floor:
        // expires_in 3600 gives 3480 seconds, 100 gives 60, and a missing value counts as 3600.
        _access[tenant] = (token, DateTime.UtcNow.AddSeconds(Math.Max(60, ttl - 120)));
        return token;
    }

    /// <summary>
    /// Every authenticated Drive API call goes through here, so it always carries a cached or
    /// freshly refreshed token for the tenant.
    /// </summary>
    private async Task<JsonElement> CallAsync(State s, Guid tenant, HttpMethod method, string url, HttpContent? content, CancellationToken ct)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessAsync(s, tenant, ct));
        return await SendAsync(request, ct);
    }

    /// <summary>
    /// Runs after TakeState has accepted the callback; returns the refresh token for the caller to
    /// protect and store, plus the account e-mail when it can be read.
    /// </summary>
    public async Task<(string Refresh, string? Email)> ExchangeAsync(State s, Guid tenant, string code, string redirect, CancellationToken ct)
    {
        var json = await TokenAsync(s, new() { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirect }, ct);
        var refresh = json.TryGetProperty("refresh_token", out var r) ? r.GetString() : null;
        // Without a refresh token the link could not be renewed once the access token expires, so
        // the exchange fails.
        if (string.IsNullOrEmpty(refresh)) throw new DriveException("Google yenileme anahtarı vermedi; bağlantıyı yeniden başlatın.");
        // The newly linked account may have a different folder, so the tenant's cached folder id
        // is dropped.
        _folders.TryRemove(tenant, out _);
        var ttl = json.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var n) ? n : 3600;
        // Caching this token lets the about call below run without a refresh, since s.Refresh may
        // still be old or null.
        _access[tenant] = (json.GetProperty("access_token").GetString()!, DateTime.UtcNow.AddSeconds(Math.Max(60, ttl - 120)));
        // The e-mail is optional; any failure reading it leaves it null and the connection still
        // succeeds.
        string? email = null;
        try
        {
            var about = await CallAsync(s, tenant, HttpMethod.Get, Api(s) + "/about?fields=user(emailAddress)", null, ct);
            email = about.GetProperty("user").GetProperty("emailAddress").GetString();
        }
        catch (Exception ex) when (ex is DriveException or KeyNotFoundException or InvalidOperationException) { }
        return (refresh, email);
    }

    /// <summary>
    /// Looks in the stored drive.folderId, then the in-memory cache, then searches Drive by name,
    /// and finally creates the folder; the result is cached here, but storing it is left to the
    /// caller, as SyncAsync does.
    /// </summary>
    public async Task<string> EnsureFolderAsync(State s, Guid tenant, CancellationToken ct)
    {
        if (s.FolderId is { } stored) return stored;
        if (_folders.TryGetValue(tenant, out var cached)) return cached;
        // Trashed folders are excluded so a deleted copy is not reused.
        var q = Uri.EscapeDataString($"name='{FolderName}' and mimeType='{FolderMime}' and trashed=false");
        var found = await CallAsync(s, tenant, HttpMethod.Get, $"{Api(s)}/files?q={q}&fields=files(id)", null, ct);
        string id;
        // If several folders match, the first one returned is used.
        if (found.TryGetProperty("files", out var list) && list.GetArrayLength() > 0)
            id = list[0].GetProperty("id").GetString()!;
        else
            id = (await CallAsync(s, tenant, HttpMethod.Post, Api(s) + "/files?fields=id",
                JsonContent(new { name = FolderName, mimeType = FolderMime }), ct)).GetProperty("id").GetString()!;
        return _folders[tenant] = id;
    }

    private static StringContent JsonContent(object value) =>
        new(JsonSerializer.Serialize(value), System.Text.Encoding.UTF8, "application/json");

    /// <summary>
    /// Follows nextPageToken until Drive stops returning one, collecting every non-trashed file
    /// directly inside the folder.
    /// </summary>
    public async Task<List<DriveFile>> ListAsync(State s, Guid tenant, string folderId, CancellationToken ct)
    {
        var files = new List<DriveFile>();
        string? page = null;
        do
        {
            var q = Uri.EscapeDataString($"'{folderId}' in parents and trashed=false");
            var json = await CallAsync(s, tenant, HttpMethod.Get,
                $"{Api(s)}/files?q={q}&pageSize=1000&fields=nextPageToken,files(id,name,size,createdTime)"
                + (page is null ? "" : "&pageToken=" + Uri.EscapeDataString(page)), null, ct);
            // Drive sends size as a string, so its text is parsed; entries without a size get
            // null.
            foreach (var f in json.GetProperty("files").EnumerateArray())
                files.Add(new DriveFile(f.GetProperty("id").GetString()!, f.GetProperty("name").GetString() ?? "",
                    f.TryGetProperty("size", out var z) && long.TryParse(z.ToString(), out var size) ? size : null,
                    f.TryGetProperty("createdTime", out var c) && c.TryGetDateTime(out var at) ? at.ToUniversalTime() : null));
            page = json.TryGetProperty("nextPageToken", out var p) ? p.GetString() : null;
        } while (page is not null);
        // SyncAsync relies on this descending name order when it keeps the first Keep entries and
        // deletes the rest.
        return files.OrderByDescending(f => f.Name).ToList();
    }

    /// <summary>Eksik yerel yedekleri yükler, fazlalarını siler; sonucu ayarlara yazar ve kaydeder.</summary>
    public async Task<(int Uploaded, int Deleted, string? Problem)> SyncAsync(AppDbContext db, BackupService backups, Guid tenant, CancellationToken ct)
    {
        var s = await ReadAsync(db, ct);
        // Returns early without touching drive.lastSyncUtc or drive.lastError.
        if (!s.Connected) return (0, 0, "Google Drive bağlı değil.");
        int uploaded = 0, deleted = 0;
        string? problem = null;
        try
        {
            var folder = await EnsureFolderAsync(s, tenant, ct);
            // Stores a newly found or created folder id so later runs skip the search.
            if (s.FolderId != folder) await SetAsync(db, "drive.folderId", folder, ct);
            var remote = await ListAsync(s, tenant, folder, ct);
            // A file counts as already uploaded when a remote file has the same name; names are
            // the only identity used.
            var names = remote.Select(f => f.Name).ToHashSet();
            // Yalnız saklanacak sayı kadar en yeni yerel yedek gönderilir.
            foreach (var local in backups.List().Take(s.Keep).Where(f => !names.Contains(f.Name)))
            {
                // A backup that disappeared between listing and upload is skipped.
                var path = backups.PathOf(local.Name);
                if (path is null) continue;
                await using var stream = File.OpenRead(path);
                // Drive's multipart upload takes the JSON metadata first and the zip content
                // second inside one multipart/related body.
                using var body = new MultipartContent("related")
                {
                    JsonContent(new { name = local.Name, parents = new[] { folder } }),
                    new StreamContent(stream) { Headers = { ContentType = new MediaTypeHeaderValue("application/zip") } },
                };
                await CallAsync(s, tenant, HttpMethod.Post, Upload(s) + "/files?uploadType=multipart&fields=id", body, ct);
                // A DriveException or IOException ends the loop; uploads already done are still
                // counted.
                uploaded++;
            }
            // Listing again includes the files just uploaded, so pruning sees the final set.
            remote = await ListAsync(s, tenant, folder, ct);
            // Only names BackupService accepts are counted or deleted, so other files in the
            // folder stay; example: Keep 5 with 7 valid names deletes the last two in descending
            // name order.
            foreach (var old in remote.Where(f => BackupService.ValidName(f.Name)).Skip(s.Keep))
            {
                await CallAsync(s, tenant, HttpMethod.Delete, $"{Api(s)}/files/{Uri.EscapeDataString(old.Id)}", null, ct);
                deleted++;
            }
        }
        catch (DriveException e) { problem = e.Message; }
        catch (IOException e) { problem = "Yedek dosyası okunamadı: " + e.Message; }
        // On failure the previous success time is kept, or the row removed if there was none, so
        // drive.lastSyncUtc records only successful runs.
        await SetAsync(db, "drive.lastSyncUtc", problem is null ? DateTime.UtcNow.ToString("O") : s.LastSyncUtc?.ToString("O"), ct);
        await SetAsync(db, "drive.lastError", problem, ct);
        // Saves everything, including the folder id written above, whether or not the run failed.
        await db.SaveChangesAsync(ct);
        return (uploaded, deleted, problem);
    }

    /// <summary>
    /// Önce bir güvenlik yedeği alır, Drive'daki yedeği indirir ve bakım modunda veritabanını,
    /// files/ ve keys/ klasörlerini onunla değiştirir. Güvenlik yedeğinin adını döndürür.
    /// </summary>
    public async Task<string?> RestoreAsync(AppDbContext db, BackupService backups, CurrentUser current,
        Maintenance maintenance, Guid tenant, DriveFile file, CancellationToken ct)
    {
        // Files whose names BackupService does not accept are refused before anything local
        // changes.
        if (!BackupService.ValidName(file.Name)) throw new DriveException("Bu dosya bir WELVOLIA yedeği değil.");
        var settings = await db.Settings.ToDictionaryAsync(x => x.Key, x => x.Value, ct);
        BackupFile safety;
        // A safety backup of the current data is taken first; if it cannot be made, the restore is
        // aborted.
        try { safety = await backups.CreateAsync(db, false, BackupEndpoints.KeepFrom(settings), ct); }
        catch (Exception e) when (e is InvalidOperationException or IOException or SqliteException)
        { throw new DriveException("Güvenlik yedeği alınamadı: " + e.Message); }

        var s = await ReadAsync(db, ct);
        // The download goes to a uniquely named temp file in the backup folder, which the outer
        // finally deletes whatever happens.
        var temp = Path.Combine(backups.Folder, $"indirilen-{Guid.NewGuid():N}.zip");
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{Api(s)}/files/{Uri.EscapeDataString(file.Id)}?alt=media");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessAsync(s, tenant, ct));
            try
            {
                // ResponseHeadersRead streams the body to disk instead of buffering the whole
                // archive in memory.
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode) throw new DriveException($"Yedek indirilemedi ({(int)response.StatusCode}).");
                await using var target = File.Create(temp);
                await response.Content.CopyToAsync(target, ct);
            }
            catch (HttpRequestException) { throw new DriveException("Google Drive'a ulaşılamadı."); }

            // An archive that is not a valid zip throws here, before maintenance mode starts.
            using var zip = ZipFile.OpenRead(temp);
            // An archive without the database entry is refused, still before anything is deleted.
            if (zip.GetEntry("welvolia.db") is null) throw new DriveException("Yedek dosyasında veritabanı yok.");

            var data = backups.DataFolder;
            // Maintenance mode starts only after the archive has been checked, and EndRestore runs
            // in the finally even if extraction fails.
            await maintenance.BeginRestoreAsync(ct);
            try
            {
                // Pooled SQLite connections can keep the database file open; clearing them lets
                // the files be deleted and makes new connections open the restored file.
                SqliteConnection.ClearAllPools();
                // The WAL and shared-memory files go too, since leftover ones belong to the old
                // database.
                foreach (var name in new[] { "welvolia.db", "welvolia.db-wal", "welvolia.db-shm" })
                    File.Delete(Path.Combine(data, name));
                // files/ and keys/ are replaced only when the archive contains that section;
                // otherwise the current folder stays.
                foreach (var section in new[] { "files", "keys" })
                    if (Directory.Exists(Path.Combine(data, section)) && zip.Entries.Any(e => e.FullName.StartsWith(section + "/")))
                        Directory.Delete(Path.Combine(data, section), recursive: true);
                foreach (var entry in zip.Entries)
                {
                    // Only the database and the files/ and keys/ trees are extracted; any other
                    // entry is ignored.
                    if (entry.FullName != "welvolia.db" && !entry.FullName.StartsWith("files/") && !entry.FullName.StartsWith("keys/")) continue;
                    var path = Path.GetFullPath(Path.Combine(data, entry.FullName));
                    // Entries whose resolved path falls outside the data folder, and directory
                    // entries ending in '/', are skipped.
                    if (!path.StartsWith(Path.GetFullPath(data) + Path.DirectorySeparatorChar) || entry.FullName.EndsWith('/')) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    entry.ExtractToFile(path, overwrite: true);
                }
                // Cleared again after extraction so pooled connections start fresh against the
                // restored file.
                SqliteConnection.ClearAllPools();
            }
            finally { maintenance.EndRestore(); }
        }
        finally { try { File.Delete(temp); } catch (IOException) { } }

        // Sets the tenant override and clears tracked entities so any further use of this context
        // reads the restored data instead of stale entities.
        current.Override = tenant;
        db.ChangeTracker.Clear();
        // The cached token and folder id belong to the data before the restore; the next call
        // reads the restored settings.
        _access.TryRemove(tenant, out _);
        _folders.TryRemove(tenant, out _);
        return safety.Name;
    }

    /// <summary>İzni Google'da geri alır; başarısızlık yok sayılır.</summary>
    public async Task RevokeAsync(State s, CancellationToken ct)
    {
        // With no stored refresh token there is nothing to revoke.
        if (s.Refresh is null) return;
        try
        {
            // The response status is ignored; revocation is best-effort.
            using var response = await Http.PostAsync(RevokeUrl(s), new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = s.Refresh }), ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        // Clears cached tokens and folder ids for every tenant, not only the one being
        // disconnected; stored settings are left to the caller.
        _access.Clear();
        _folders.Clear();
    }
}
