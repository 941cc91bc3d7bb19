/*
 * Talks to the İYS HTTP API for one clinic's IysConfig. It pushes pending outgoing consent
 * records, pulls consent changes page by page and applies message consents to owners. SyncAsync
 * writes its results into the config object and into tracked IysSubmission and Owner entities,
 * then saves them in one call. All API calls go through CallAsync, which attaches a bearer token
 * from TokenAsync and retries once with a new token on 401. Transport failures become the private
 * IysException, which VerifyAsync and SyncAsync turn into a message.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>
/// İYS istemcisi: bekleyen izinleri İYS'ye gönderir, İYS'deki değişiklikleri çekip sahiplere
/// işler. Şifre veri-koruma anahtarıyla saklanır.
/// </summary>
public sealed class IysService(IHttpClientFactory clients,
    IDataProtectionProvider protection, IHostEnvironment environment)
{
    /// <summary>
    /// The purpose string keeps İYS password ciphertexts apart from other protectors.
    /// </summary>
    private readonly IDataProtector _protector = protection.CreateProtector("WELVOLIA.Iys.Secrets.v1");
    /// <summary>
    /// Tokens are keyed by base URL and user name, so sandbox, live and test hosts, and different
    /// accounts, never share one.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Token, DateTime Until)> _tokens = new();

    private sealed class IysException(string message) : Exception(message);

    /// <summary>Deneme adresi (yalnız localhost; kaydederken denetlenir) geliştirme ortamında kullanılır.</summary>
    public bool AllowsCustomUrl => environment.IsDevelopment();

    public string Protect(string password) => _protector.Protect(password);

    /// <summary>
    /// Returns null when no password is stored or it no longer decrypts, which Problem reports as a
    /// missing password.
    /// </summary>
    private string? Password(IysConfig c)
    {
        if (string.IsNullOrEmpty(c.PasswordProtected)) return null;
        try { return _protector.Unprotect(c.PasswordProtected); }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Gönderime hazırsa null, değilse eksik olanı söyleyen metin.</summary>
    public string? Problem(IysConfig c) =>
        c.IysCode <= 0 ? "İYS numarasını girin."
        : c.BrandCode <= 0 ? "Marka numarasını girin."
        : string.IsNullOrWhiteSpace(c.Username) ? "İYS kullanıcı adını girin."
        : Password(c) is null ? "İYS şifresini girin."
        : null;

    /// <summary>
    /// A test base is used only in development and only when non-empty, with trailing slashes
    /// trimmed so paths join cleanly; otherwise Sandbox picks the host.
    /// </summary>
    private string Base(IysConfig c) =>
        AllowsCustomUrl && c.TestBaseUrl is { Length: > 0 } test ? test.TrimEnd('/')
        : c.Sandbox ? "https://api.sandbox.iys.org.tr" : "https://api.iys.org.tr";

    /// <summary>
    /// Example: IysCode 123 and BrandCode 45 give {base}/sps/123/brands/45.
    /// </summary>
    private string Brand(IysConfig c) => $"{Base(c)}/sps/{c.IysCode}/brands/{c.BrandCode}";

    private HttpClient Http => clients.CreateClient("iys");

    /// <summary>
    /// Prefers the first errors[].message, then a top-level message, then a generic text; example:
    /// a 503 with an empty body gives "İYS 503 döndü."
    /// </summary>
    private static string ErrorOf(JsonElement json, int status)
    {
        if (json.ValueKind == JsonValueKind.Object && json.TryGetProperty("errors", out var errors)
            && errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0
            && errors[0].TryGetProperty("message", out var m))
            return m.GetString() ?? $"İYS {status} döndü.";
        return json.ValueKind == JsonValueKind.Object && json.TryGetProperty("message", out var msg)
            ? msg.GetString() ?? $"İYS {status} döndü." : $"İYS {status} döndü.";
    }

    /// <summary>
    /// Returns every HTTP status to the caller with the parsed body; only network failures and
    /// timeouts not caused by the caller's token throw.
    /// </summary>
    private async Task<(int Status, JsonElement Json)> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            using var response = await Http.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            JsonElement json = default;
            // An empty or invalid body gives a default JsonElement with ValueKind Undefined.
            try { if (body.Length > 0) json = JsonDocument.Parse(body).RootElement.Clone(); } catch (JsonException) { }
            return ((int)response.StatusCode, json);
        }
        catch (HttpRequestException) { throw new IysException("İYS'ye ulaşılamadı."); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new IysException("İYS zamanında yanıt vermedi."); }
    }

    private async Task<string> TokenAsync(IysConfig c, bool renew, CancellationToken ct)
    {
        var key = $"{Base(c)}|{c.Username}";
        // renew=true skips the cache; CallAsync uses it on its retry, and VerifyAsync uses it to
        // test the current credentials.
        if (!renew && _tokens.TryGetValue(key, out var t) && t.Until > DateTime.UtcNow) return t.Token;
        var (status, json) = await SendAsync(new HttpRequestMessage(HttpMethod.Post, Base(c) + "/oauth2/token")
        {
            Content = JsonContent.Create(new { username = c.Username, password = Password(c), grant_type = "password" }),
        }, ct);
        // A 400 or 401 from the token endpoint is reported as wrong credentials; other failures
        // use the server's message.
        if (status is < 200 or > 299 || json.ValueKind != JsonValueKind.Object || !json.TryGetProperty("access_token", out var a))
            throw new IysException(status is 400 or 401 ? "İYS kullanıcı adı ya da şifresi hatalı." : ErrorOf(json, status));
        var ttl = json.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var n) ? n : 3600;
        var token = a.GetString()!;
        // Cached for two minutes less than expires_in, with a 60-second floor; example: 3600 gives
        // 3480 seconds.
        _tokens[key] = (token, DateTime.UtcNow.AddSeconds(Math.Max(60, ttl - 120)));
        return token;
    }

    private async Task<(int Status, JsonElement Json)> CallAsync(IysConfig c, HttpMethod method, string url, object? body, CancellationToken ct)
    {
        // At most two attempts: the first with the cached token, and after a 401 a second with a
        // renewed one whose result is returned whatever its status.
        for (var attempt = 0; ; attempt++)
        {
            // The request is rebuilt on each attempt because an HttpRequestMessage cannot be sent
            // twice.
            var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(c, attempt > 0, ct));
            var result = await SendAsync(request, ct);
            if (result.Status != 401 || attempt > 0) return result;
        }
    }

    public async Task<(bool Ok, string Message)> VerifyAsync(IysConfig c, CancellationToken ct)
    {
        // Missing settings are reported without contacting İYS.
        if (Problem(c) is { } problem) return (false, problem);
        try
        {
            // Forces a fresh login so the check reflects the current credentials, not a cached
            // token.
            await TokenAsync(c, renew: true, ct);
            return (true, c.Sandbox ? "İYS test ortamına giriş yapıldı." : "İYS'ye giriş yapıldı.");
        }
        catch (IysException e) { return (false, e.Message); }
    }

    /// <summary>
    /// Bekleyen giden kayıtları gönderir, İYS'deki değişiklikleri çeker ve sahiplere işler.
    /// Sonucu yapılandırmaya yazar ve kendisi kaydeder.
    /// </summary>
    public async Task<(int Sent, int Failed, int Skipped, int Pulled, int Applied, string? Problem)> SyncAsync(
        AppDbContext db, IysConfig config, CancellationToken ct)
    {
        int sent = 0, failed = 0, skipped = 0, pulled = 0, applied = 0;
        // With incomplete settings nothing is sent or pulled, but the sync time and problem are
        // still recorded and saved.
        var problem = Problem(config);
        if (problem is null)
        {
            try
            {
                // At most the 200 oldest pending outgoing records per run; the rest wait for a
                // later run.
                var pending = await db.IysSubmissions.Include(s => s.Owner)
                    .Where(s => s.Direction == IysDirection.Outgoing && s.State == IysState.Pending)
                    .OrderBy(s => s.CreatedAtUtc).Take(200).ToListAsync(ct);
                foreach (var s in pending)
                {
                    // Arama ve e-posta izinleri yalnız açıkça istenince gönderilir.
                    if ((s.Type is "ARAMA" or "CAGRI" && !config.IncludeCall) || (s.Type == "EPOSTA" && !config.IncludeEmail))
                    { s.State = IysState.Skipped; skipped++; continue; }
                    // Attempts counts every send, including failed ones.
                    s.Attempts++;
                    // consentDate is sent as Seed.Istanbul local time in yyyy-MM-dd HH:mm:ss, and
                    // a stored "CAGRI" type is sent as "ARAMA".
                    var (status, json) = await CallAsync(config, HttpMethod.Post, Brand(config) + "/consents", new
                    {
                        consentDate = (s.ConsentAtUtc + Seed.Istanbul).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        source = s.Source, recipient = s.Recipient, recipientType = "BIREYSEL",
                        status = s.Status, type = s.Type == "CAGRI" ? "ARAMA" : s.Type,
                    }, ct);
                    // 2xx marks the record Sent and 4xx marks it Failed, so it leaves the pending
                    // query; any other status stops the whole sync with the record still Pending,
                    // to be retried on a later run.
                    if (status is >= 200 and <= 299)
                    {
                        s.State = IysState.Sent; s.Error = null; s.SentAtUtc = DateTime.UtcNow;
                        // transactionId is stored as its raw JSON text when present.
                        s.TransactionId = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("transactionId", out var tx) ? tx.ToString() : null;
                        sent++;
                    }
                    else if (status is >= 400 and < 500)
                    { s.State = IysState.Failed; s.Error = ErrorOf(json, status); failed++; }
                    else
                    { s.Error = ErrorOf(json, status); problem = s.Error; break; }
                }

                // İYS'deki değişiklikler: imleçten sonrakiler sayfa sayfa çekilir.
                List<Owner>? owners = null;
                // Pulling runs only if sending raised no problem, and reads at most 20 pages of
                // 100, or 2000 changes, per run.
                for (var page = 0; problem is null && page < 20; page++)
                {
                    // PullAfter is the cursor left by the previous page or run; without it the
                    // request has no after parameter.
                    var url = Brand(config) + "/consents/changes?limit=100" + (config.PullAfter is { } after ? "&after=" + Uri.EscapeDataString(after) : "");
                    var (status, json) = await CallAsync(config, HttpMethod.Get, url, null, ct);
                    if (status is < 200 or > 299) { problem = ErrorOf(json, status); break; }
                    // A missing or non-array list counts as empty, which ends the loop below.
                    var list = json.TryGetProperty("list", out var l) && l.ValueKind == JsonValueKind.Array ? l.EnumerateArray().ToList() : [];
                    foreach (var item in list)
                    {
                        string Str(string name) => item.TryGetProperty(name, out var v) ? v.ToString() : "";
                        var recipient = Str("recipient");
                        var type = Str("type");
                        var consentStatus = Str("status");
                        // consentDate is read as Istanbul local time and shifted back to UTC; if
                        // it does not parse, the current time is used.
                        var at = DateTime.TryParse(Str("consentDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                            ? DateTime.SpecifyKind(d - Seed.Istanbul, DateTimeKind.Utc) : DateTime.UtcNow;
                        // Owners are loaded once, and only when the first change arrives.
                        owners ??= await db.Owners.ToListAsync(ct);
                        // Matches the recipient form IysSource.Recipient builds for this type; the
                        // first match wins, and no match leaves the record unlinked.
                        var owner = owners.FirstOrDefault(o => IysSource.Recipient(o, type) == recipient);
                        // Every pulled change is kept as an incoming record, whether or not an
                        // owner matched.
                        db.IysSubmissions.Add(new IysSubmission
                        {
                            Direction = IysDirection.Incoming, OwnerId = owner?.Id, OwnerName = owner?.FullName ?? "",
                            Recipient = recipient, Type = type, Status = consentStatus, Source = Str("source"),
                            ConsentAtUtc = at, State = IysState.Sent,
                        });
                        pulled++;
                        // Yalnız mesaj izni sahip kaydında tutulur.
                        if (owner is not null && type == "MESAJ" && owner.MessagingConsent != (consentStatus == "ONAY"))
                        {
                            // applied counts only real changes; example: an "ONAY" message change
                            // for an owner who already consents adds a record but no applied
                            // count.
                            owner.MessagingConsent = consentStatus == "ONAY";
                            applied++;
                        }
                    }
                    // The cursor advances after each page, so pages already read are not fetched
                    // again once this save succeeds.
                    if (json.TryGetProperty("after", out var next) && next.ToString() is { Length: > 0 } cursor) config.PullAfter = cursor;
                    // A page with fewer than 100 items means nothing newer remains.
                    if (list.Count < 100) break;
                }
            }
            catch (IysException e) { problem = e.Message; }
        }
        // Written whether or not the run succeeded; a null problem clears the previous error.
        config.LastSyncAtUtc = DateTime.UtcNow;
        config.LastSyncError = problem;
        // ConsentContext labels this save with IysSource.FromIys and a description, and is reset
        // in finally even if saving throws.
        db.ConsentContext = (IysSource.FromIys, "İYS'den gelen değişiklik");
        try { await db.SaveChangesAsync(ct); }
        finally { db.ConsentContext = null; }
        return (sent, failed, skipped, pulled, applied, problem);
    }
}
