/*
 * Wraps every call the desktop app makes to the server's /api/v1 endpoints. The static constructor
 * fixes BaseAddress from the environment variable, the settings file beside the app, or a local
 * port, and then builds one shared HttpClient whose cookie jar carries the session. The sign-in
 * methods set User. All JSON calls funnel through SendAsync, which turns transport failures and
 * error statuses into ApiException with a message from Describe; on a 401 it also clears User and
 * raises SessionExpired, and on a 402 it raises LicenseRequired. RediscoverAsync may later move
 * BaseAddress and save the new address to the settings file.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using WELVOLIA.Lan;

namespace WELVOLIA.Desktop;

/// <summary>
/// The signed-in user as the login endpoints return it. Can is an exact, case-sensitive match
/// against Permissions.
/// </summary>
public sealed record SessionUser(
    string Id,
    string Name,
    string Initials,
    string Role,
    string Email,
    string Branch,
    string[] Permissions)
{
    public bool Can(string permission) => Permissions.Contains(permission);
}

public static class Api
{
    // One cookie jar carries the sign-in session.
    private static readonly CookieContainer Cookies = new();
    private static readonly HttpClient Http;

    /// <summary>
    /// Shared by every request and response here, and public so callers can read the returned
    /// JsonElement values the same way. Names are matched case-insensitively on read and written in
    /// camelCase, and DateOnly values go through the converter below.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new DateOnlyConverter() },
    };

    // The server's address: the WELVOLIA_API environment variable, the
    // "sunucu" setting written beside the app (a full URL, "http://host:port"),
    // or this computer's own server.
    public static string BaseAddress { get; private set; }

    // True when this workstation is configured to use another computer's
    // server and no environment override is set.
    public static bool IsClient =>
        Environment.GetEnvironmentVariable("WELVOLIA_API") is not { Length: > 0 }
        && Setting("sunucu") is { Length: > 0 };

    // True when the machine running the server also lets others open the
    // folder as a share.
    public static bool Shares =>
        string.Equals(Setting("Network:Share"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One folder above the app's own directory. Setting, RediscoverAsync and InstalledPort all
    /// read or write this same file.
    /// </summary>
    private static string SettingsFile => Path.Combine(AppContext.BaseDirectory, "..", "sunucu.json");

    // One value from sunucu.json, without failing when the file is absent
    // or unreadable.
    public static string Setting(string name)
    {
        try
        {
            // The file is parsed afresh on every call, so IsClient and Shares reflect edits made
            // while the app runs.
            if (!File.Exists(SettingsFile)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            // Only string values count: a number or boolean under the name gives null, just as a
            // missing key does.
            return doc.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    // Looks for the installation on the network and, when this computer's own
    // saved address no longer leads to it — the server's IP changed — adopts
    // what it finds and keeps it for next time, so no one has to chase the
    // new address. Returns whether the address changed; false also when
    // nothing recognisable answers, leaving the address alone.
    public static async Task<bool> RediscoverAsync()
    {
        // A workstation running its own server, or one pinned by the environment variable, never
        // rediscovers.
        if (!IsClient) return false;
        var found = await LanDiscovery.FindAsync(2500, 51870);
        var id = Setting("sunucuKimlik");
        // With a saved sunucuKimlik, only the server whose Id equals it is accepted. Without one,
        // the sole reply is taken, but only if exactly one server answered; for example, no id and
        // two replies gives null, so nothing changes.
        var match = found.FirstOrDefault(s => id is { Length: > 0 } && s.Id == id) ??
            (id is { Length: > 0 } || found.Count != 1 ? null : found[0]);
        // A server answering at the current address, compared case-insensitively, counts as no
        // change.
        if (match is null || string.Equals(match.Url, BaseAddress, StringComparison.OrdinalIgnoreCase))
            return false;
        // Http keeps its handler and cookie jar, but Url reads BaseAddress on every call, so later
        // requests go to the new address.
        BaseAddress = match.Url.TrimEnd('/');
        try
        {
            // Only the sunucu key is replaced and every other key in the file is kept. If the file
            // is missing or can't be written, the new address lives in memory only and the method
            // still returns true.
            var settings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(SettingsFile))
                ?? new Dictionary<string, JsonElement>();
            settings["sunucu"] = JsonSerializer.SerializeToElement(BaseAddress);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return true;
    }

    // The port chosen at setup, read from sunucu.json; 5187 when none is set.
    internal static int InstalledPort()
    {
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, "..", "sunucu.json");
            // A missing file, a non-integer value, or a port outside 1024–65535 all fall through
            // to the default.
            if (File.Exists(file)
                && JsonDocument.Parse(File.ReadAllText(file)).RootElement.TryGetProperty("port", out var value)
                && value.TryGetInt32(out var p) && p > 1023 && p < 65536)
                return p;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        return 5187;
    }

    /// <summary>
    /// Set by the login methods and cleared by LogoutAsync or by a 401 from any non-login call.
    /// Remembered and ForgetDeviceAsync read it.
    /// </summary>
    public static SessionUser User { get; private set; }

    /// <summary>
    /// Raised from SendAsync after User is cleared and before the ApiException reaches the caller.
    /// </summary>
    public static event Action SessionExpired;

    // Raised when the server answers 402 for anything but the licence
    // endpoints.
    public static event Action<string> LicenseRequired;

    static Api()
    {
        // The environment variable is used exactly as given, without trimming. IsClient guarantees
        // sunucu is non-empty before it is trimmed. This must run before Create, which reads
        // BaseAddress.
        BaseAddress = Environment.GetEnvironmentVariable("WELVOLIA_API")
            ?? (IsClient ? Setting("sunucu")!.TrimEnd('/') : $"http://localhost:{InstalledPort()}");

        Http = Create();
    }

    private static HttpClient Create()
    {
        // Traffic to this computer or to a server on the local network
        // does not go through a proxy.
        var serving = new Uri(BaseAddress).IsLoopback || IsClient;
        var http = new HttpClient(new HttpClientHandler
        {
            CookieContainer = Cookies,
            UseCookies = true,
            UseProxy = !serving,
        })
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
        // Every request carries this header and whatever AddTo attaches, including the requests
        // from GetBytesAsync and UploadAsync.
        http.DefaultRequestHeaders.Add("X-Requested-With", "welvolia");
        Client.DeviceIdentity.AddTo(http);
        return http;
    }

    private static string Url(string path) => $"{BaseAddress}/api/v1{path}";

    public static async Task<SessionUser> LoginAsync(string email, string password)
    {
        // login: true keeps a 401 from raising SessionExpired, so wrong credentials surface as an
        // ApiException with status 401.
        User = await SendAsync<SessionUser>(HttpMethod.Post, "/auth/login", new { email, password }, login: true);
        return User;
    }

    // The user cards shown on the sign-in screen.
    public static async Task<IReadOnlyList<LoginCard>> LoginCardsAsync()
    {
        var doc = await SendAsync<JsonElement>(HttpMethod.Get, "/auth/users", login: true);
        // Anything but an object with a users property yields an empty list. That includes an
        // empty body, which arrives as an undefined JsonElement.
        return doc.ValueKind == JsonValueKind.Object
               && doc.TryGetProperty("users", out var users)
            ? JsonSerializer.Deserialize<List<LoginCard>>(users, Json) ?? new()
            : new();
    }

    public static async Task<SessionUser> LoginUserAsync(
        string userId, string password, bool remember)
    {
        var reply = await SendAsync<JsonElement>(HttpMethod.Post, "/auth/login",
            new { userId, password, remember, deviceName = Environment.MachineName }, login: true);
        // The same reply is read twice so that the extra deviceToken field is available. The token
        // is stored only when remember was asked and it is a non-empty string.
        User = JsonSerializer.Deserialize<SessionUser>(reply, Json);
        if (remember && reply.TryGetProperty("deviceToken", out var dt)
            && dt.GetString() is { Length: > 0 } deviceToken)
            Client.DeviceSession.Remember(BaseAddress, User.Id, User.Name, deviceToken);
        return User;
    }

    // Password-less entry for this workstation: the device token it keeps.
    // A rejected token is forgotten.
    public static async Task<SessionUser> DeviceLoginAsync(string userId, string token)
    {
        try
        {
            User = await SendAsync<SessionUser>(HttpMethod.Post, "/auth/device",
                new { token }, login: true);
            return User;
        }
        catch (ApiException e) when (e.Status is 401 or 403)
        {
            // The stored token is dropped, and the 401 or 403 still propagates to the caller.
            Client.DeviceSession.Forget(BaseAddress, userId);
            throw;
        }
    }

    /// <summary>
    /// Tokens are looked up under the current BaseAddress, so after RediscoverAsync changes the
    /// address, a token saved under the old one is not found.
    /// </summary>
    public static bool Remembered => User is not null
        && Client.DeviceSession.Token(BaseAddress, User.Id) is not null;

    public static async Task ForgetDeviceAsync()
    {
        if (User is not { } u) return;
        if (Client.DeviceSession.Token(BaseAddress, u.Id) is not { } token) return;
        // The token is forgotten locally before the server call, so the workstation stops using it
        // even when the server can't be reached.
        Client.DeviceSession.Forget(BaseAddress, u.Id);
        try { await SendAsync<JsonElement?>(HttpMethod.Post, "/auth/device/forget", new { token }, login: true); }
        catch (ApiException) { }
    }

    public static Task RecoverAsync(string key, string password) =>
        SendAsync<JsonElement>(HttpMethod.Post, "/auth/recover", new { key, password }, login: true);

    public static async Task LogoutAsync()
    {
        // A failed logout is swallowed and User is cleared regardless, so signing out always
        // succeeds locally.
        try { await SendAsync<JsonElement?>(HttpMethod.Post, "/auth/logout", new { }); }
        catch (ApiException) { }
        User = null;
    }

    /// <summary>
    /// These pass login: false, so a 401 from any of them ends the session.
    /// </summary>
    public static Task<T> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path);
    public static Task<JsonElement> GetAsync(string path) => SendAsync<JsonElement>(HttpMethod.Get, path);
    public static Task<JsonElement> PostAsync(string path, object body) => SendAsync<JsonElement>(HttpMethod.Post, path, body);
    public static Task<JsonElement> PutAsync(string path, object body) => SendAsync<JsonElement>(HttpMethod.Put, path, body);
    public static Task<JsonElement> PatchAsync(string path, object body) => SendAsync<JsonElement>(HttpMethod.Patch, path, body);
    public static Task<JsonElement> DeleteAsync(string path) => SendAsync<JsonElement>(HttpMethod.Delete, path);

    /// <summary>
    /// Bypasses SendAsync: a 401 or 402 here becomes a plain ApiException, without clearing User or
    /// raising either event.
    /// </summary>
    public static async Task<byte[]> GetBytesAsync(string path)
    {
        HttpResponseMessage response;
        try
        {
            response = await Http.GetAsync(Url(path));
        }
        catch (HttpRequestException)
        {
            throw new ApiException("Sunucuya ulaşılamadı (" + BaseAddress + ").");
        }
        catch (TaskCanceledException)
        {
            throw new ApiException("Sunucu zamanında yanıt vermedi. Tekrar deneyin.");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new ApiException(Describe(await response.Content.ReadAsStringAsync(),
                    (int)response.StatusCode), (int)response.StatusCode);
            return await response.Content.ReadAsByteArrayAsync();
        }
    }

    // One file as a multipart request: each non-empty field under its own
    // name and the body under "file".
    public static async Task<JsonElement> UploadAsync(
        string path, string filePath, Dictionary<string, string> fields)
    {
        using var form = new MultipartFormDataContent();
        // Fields with empty values are left out of the form.
        foreach (var (name, value) in fields.Where(f => f.Value.Length > 0))
            form.Add(new StringContent(value), name);
        byte[] bytes;
        // The whole file is read into memory before sending. Read failures become ApiException, so
        // callers handle a single exception type.
        try { bytes = await File.ReadAllBytesAsync(filePath); }
        catch (IOException) { throw new ApiException("Dosya okunamadı; başka bir program tarafından kullanılıyor olabilir."); }
        catch (UnauthorizedAccessException) { throw new ApiException("Dosyayı okuma izniniz yok."); }
        form.Add(new ByteArrayContent(bytes), "file", Path.GetFileName(filePath));

        HttpResponseMessage response;
        try
        {
            response = await Http.PostAsync(Url(path), form);
        }
        catch (HttpRequestException)
        {
            throw new ApiException("Sunucuya ulaşılamadı (" + BaseAddress + ").");
        }
        catch (TaskCanceledException)
        {
            throw new ApiException("Yükleme zamanında tamamlanmadı. Tekrar deneyin.");
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            // As in GetBytesAsync, error statuses skip the session and licence handling done in
            // SendAsync.
            if (!response.IsSuccessStatusCode)
                throw new ApiException(Describe(text, (int)response.StatusCode), (int)response.StatusCode);
            return JsonSerializer.Deserialize<JsonElement>(text, Json);
        }
    }

    private static async Task<T> SendAsync<T>(HttpMethod method, string path, object body = null, bool login = false)
    {
        // The body is serialized by its runtime type, so anonymous objects keep all their
        // properties.
        using var request = new HttpRequestMessage(method, Url(path));
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request);
        }
        catch (HttpRequestException)
        {
            throw new ApiException("Sunucuya ulaşılamadı (" + BaseAddress + "). Sunucunun çalıştığından emin olun.");
        }
        catch (TaskCanceledException)
        {
            throw new ApiException("Sunucu zamanında yanıt vermedi. Tekrar deneyin.");
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return text.Length == 0 ? default : JsonSerializer.Deserialize<T>(text, Json);

            // Login calls are exempt, so bad credentials are not reported as an expired session.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !login)
            {
                User = null;
                SessionExpired?.Invoke();
                throw new ApiException("Oturum süresi doldu. Yeniden giriş yapın.", 401);
            }

            // Paths under /license are exempt, so the licence calls report their own errors
            // without raising LicenseRequired again.
            if (response.StatusCode == HttpStatusCode.PaymentRequired && !path.StartsWith("/license"))
            {
                var message = Describe(text, 402);
                LicenseRequired?.Invoke(message);
                throw new ApiException(message, 402);
            }

            throw new ApiException(Describe(text, (int)response.StatusCode), (int)response.StatusCode);
        }
    }

    // Turns an answer into a sentence a user can take in.
    private static string Describe(string text, int status)
    {
        // A body that isn't JSON, such as plain text or an empty string, throws JsonException and
        // falls through to the status table.
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // The keys are tried in order and the first non-empty string wins. title is used
                // only when the status isn't 400, so a 400 carrying only a title gets the generic
                // message.
                foreach (var key in new[] { "detail", "message", "error" })
                    if (doc.RootElement.TryGetProperty(key, out var detail)
                        && detail.ValueKind == JsonValueKind.String
                        && detail.GetString() is { Length: > 0 } d)
                        return d;
                if (doc.RootElement.TryGetProperty("title", out var title)
                    && title.GetString() is { Length: > 0 } t
                    && status != 400)
                    return t;
            }
        }
        catch (JsonException) { }

        // A 401 or 402 without a usable body lands on the generic default message.
        return status switch
        {
            403 => "Bu işlem için yetkiniz yok.",
            404 => "Kayıt bulunamadı.",
            409 => "Kayıt siz açtıktan sonra değişmiş. Ekranı yenileyip tekrar deneyin.",
            var s when s >= 500 => "Sunucuda bir hata oluştu. Tekrar deneyin.",
            _ => "İşlem tamamlanamadı.",
        };
    }

    // The wire carries dates as "yyyy-MM-dd" and timestamps as ISO text.
    private sealed class DateOnlyConverter : System.Text.Json.Serialization.JsonConverter<DateOnly>
    {
        /// <summary>
        /// Only the first ten characters are parsed, so any time and offset after the date are
        /// dropped without converting the time zone.
        /// </summary>
        public override DateOnly Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
            => DateOnly.ParseExact(reader.GetString()![..10], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None); // a date, or the date part of a timestamp

        /// <summary>
        /// Writes the same fixed format whatever the machine's culture.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}
