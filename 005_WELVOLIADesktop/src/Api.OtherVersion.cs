/*
 * Talks to the server's JSON HTTP API under BaseAddress plus "/api/v1" for the desktop screens.
 * One shared HttpClient with a cookie container carries the session cookie across every call.
 * LoginAsync fills User, and every typed helper funnels through SendAsync, which maps transport
 * failures and error statuses to ApiException. On 401 it raises SessionExpired and on 402 it
 * raises LicenseRequired. Settings come from a sunucu.json one directory above the executable, and
 * RediscoverAsync can replace BaseAddress at run time and write the new address back to that file.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using WELVOLIA.Lan;

namespace WELVOLIA.Desktop;

public static class Api
{
    /// <summary>
    /// Holds the session cookie set by login. It must be initialized before Http, which Create
    /// wires to it, and static initializers run in declaration order.
    /// </summary>
    static readonly CookieContainer Cookies = new();

    /// HTTP uçları bu adres üzerinden konuşur.
    public static string BaseAddress { get; private set; } = "http://localhost:5187";

    /// <summary>
    /// Created once at type initialization, while BaseAddress still has its initial value, so the
    /// proxy choice made in Create is fixed for the process. Later BaseAddress changes still take
    /// effect because every request builds an absolute URL.
    /// </summary>
    static readonly HttpClient Http = Create();

    /// Bu makinada sunucu kurulu değil; işlemler başka bir sunucuya gider
    /// (kendi bilgisayarına ayrı bir kurulum da bir sunucu istemcisidir).
    public static bool IsClient =>
        string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WELVOLIA_API"))
        && !string.IsNullOrEmpty(Setting("sunucu"));

    /// Kurulum ayarlarında ağ paylaşımının açık olup olmadığı.
    public static bool Shares => string.Equals(Setting("Network:Share"), "true",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves to the parent of the executable's folder; Setting, RediscoverAsync and
    /// InstalledPort all read this same file.
    /// </summary>
    static string SettingsFile => Path.Combine(AppContext.BaseDirectory, "..", "sunucu.json");

    /// <summary>
    /// Rereads and parses the file on every call, so IsClient and Shares reflect edits without a
    /// restart. Returns null when the file is missing, unreadable or malformed, when the key is
    /// absent, or when its value is not a JSON string, so a numeric "port" yields null here.
    /// </summary>
    public static string? Setting(string name)
    {
        try
        {
            if (!File.Exists(SettingsFile)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            return document.RootElement.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }

    /// Sunucu bu arada kurulum ekranından yeniden kurulduysa adresi yerel ağdan güncel tutar.
    public static async Task<bool> RediscoverAsync()
    {
        // Only client installs look for a server; a machine without a client setting keeps its
        // current address.
        if (!IsClient) return false;
        var found = await LanDiscovery.FindAsync(2500, 51870);
        var id = Setting("sunucuKimlik");
        // With a stored server id, only that server is accepted. Without an id, the result is used
        // only when exactly one server answered. Example: no id and two servers found gives null,
        // so nothing changes and false is returned.
        var server = found.FirstOrDefault(s => id is { Length: >0 } && s.Id == id)
                     ?? ((id is { Length: >0 }) ? null : found.Count == 1 ? found[0] : null);
        // Also returns false when the found address equals the current one, ignoring case, so an
        // unchanged setup does not rewrite the file.
        if (server is null || string.Equals(server.Url, BaseAddress, StringComparison.OrdinalIgnoreCase)) return false;
        // Updated before the file write, so the running session uses the new server even if saving
        // it fails.
        BaseAddress = server.Url.TrimEnd('/');
        try
        {
            // Loads every existing key into a dictionary so that only "sunucu" is replaced and all
            // other settings survive the rewrite. A missing file raises an IOException-derived
            // error, which skips saving.
            var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(SettingsFile)) ?? [];
            values["sunucu"] = JsonSerializer.SerializeToElement(BaseAddress);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // True means the in-memory address changed, whether or not the file was written.
        return true;
    }

    /// Kurulumun yazdığı bağlantı noktası okunabilirse ondan, değilse varsayılandan.
    static int InstalledPort()
    {
        try
        {
            // Reads "port" as a JSON number. Values outside 1024–65535, non-numbers, and read or
            // parse errors all fall back to 5187.
            var path = Path.Combine(AppContext.BaseDirectory, "..", "sunucu.json");
            if (File.Exists(path))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                if (document.RootElement.TryGetProperty("port", out var port) &&
                    port.TryGetInt32(out var number) && number is > 1023 and < 65536) return number;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        return 5187;
    }

    public static SessionUser? User { get; private set; }

    /// Oturum sunucu tarafında dolduğunda tetiklenir; ekran bunu dinleyip giriş ekranına döner.
    public static event Action? SessionExpired;

    /// Sunucu 402 döndürdüğünde açıklamasıyla tetiklenir; ekran etkinleştirme ekranını açar.
    public static event Action<string>? LicenseRequired;

    /// <summary>
    /// Disables the proxy for loopback addresses and client installs, and stores cookies in the
    /// shared container so the session survives between calls. The 20-second timeout surfaces as
    /// TaskCanceledException, which callers turn into a "no timely reply" message.
    /// </summary>
    static HttpClient Create()
    {
        // Loopback adreste ya da istemci kurulumunda proxy kullanılmaz.
        var loopback = new Uri(BaseAddress).IsLoopback || IsClient;
        var http = new HttpClient(new HttpClientHandler
        {
            CookieContainer = Cookies,
            UseCookies = true,
            UseProxy = !loopback,
        }) { Timeout = TimeSpan.FromSeconds(20) };
        // Sent on every request, including uploads and byte downloads, because it is a default
        // header.
        http.DefaultRequestHeaders.Add("X-Requested-With", "welvolia");
        return http;
    }

    /// <summary>
    /// Nothing is inserted between the parts, so paths must begin with a slash: "/auth/login"
    /// becomes BaseAddress followed by "/api/v1/auth/login".
    /// </summary>
    static string Url(string path) => BaseAddress + "/api/v1" + path;

    public static async Task<SessionUser?> LoginAsync(string email, string password)
    {
        // Passes login: true so that a 401 for wrong credentials surfaces as an ordinary error
        // instead of raising SessionExpired. User changes only if the call returns, since the
        // assignment follows the await.
        User = await SendAsync<SessionUser>(HttpMethod.Post, "/auth/login", new { email, password }, login: true);
        return User;
    }

    public static async Task LogoutAsync()
    {
        // Uses a nullable JsonElement so an empty reply deserializes to null. Any ApiException is
        // ignored so local sign-out always proceeds, although a 401 here still raises
        // SessionExpired first.
        try { await SendAsync<JsonElement?>(HttpMethod.Post, "/auth/logout", new { }); }
        catch (ApiException) { }
        User = null;
    }

    /// <summary>
    /// Thin wrappers over SendAsync; the untyped ones return raw JsonElement trees meant to be read
    /// with JsonExtensions.
    /// </summary>
    public static Task<T> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path);
    public static Task<JsonElement> GetAsync(string path) => SendAsync<JsonElement>(HttpMethod.Get, path);
    public static Task<JsonElement> PostAsync(string path, object body) => SendAsync<JsonElement>(HttpMethod.Post, path, body);
    public static Task<JsonElement> PutAsync(string path, object body) => SendAsync<JsonElement>(HttpMethod.Put, path, body);
    public static Task<JsonElement> PatchAsync(string path, object body) => SendAsync<JsonElement>(HttpMethod.Patch, path, body);
    public static Task<JsonElement> DeleteAsync(string path) => SendAsync<JsonElement>(HttpMethod.Delete, path);

    /// <summary>
    /// Calls HttpClient directly rather than SendAsync, so 401 and 402 replies only throw
    /// ApiException and raise neither SessionExpired nor LicenseRequired. Transport failures are
    /// reported with status 0.
    /// </summary>
    public static async Task<byte[]> GetBytesAsync(string path)
    {
        HttpResponseMessage response;
        try { response = await Http.GetAsync(Url(path)); }
        catch (HttpRequestException) { throw new ApiException("Sunucuya ulaşılamadı (" + BaseAddress + ").", 0); }
        catch (TaskCanceledException) { throw new ApiException("Sunucu zamanında yanıt vermedi. Tekrar deneyin.", 0); }
        using (response)
        {
            if (response.IsSuccessStatusCode) return await response.Content.ReadAsByteArrayAsync();
            throw new ApiException(Describe(await response.Content.ReadAsStringAsync(), (int)response.StatusCode), (int)response.StatusCode);
        }
    }

    /// Çokparçalı dosya yüklemesi; boş alanlar gönderilmez. Sunucunun yanıtı döner.
    public static async Task<JsonElement> UploadAsync(string path, string filePath, Dictionary<string, string> fields)
    {
        using var form = new MultipartFormDataContent();
        // Fields whose value is empty are left out of the form entirely.
        foreach (var (key, value) in fields.Where(f => f.Value.Length > 0))
            form.Add(new StringContent(value), key);
        byte[] bytes;
        // Reads the whole file into memory before sending. File errors become ApiException with
        // status 0, like network errors, so callers handle a single exception type.
        try { bytes = await File.ReadAllBytesAsync(filePath); }
        catch (IOException) { throw new ApiException("Dosya okunamadı; başka bir program tarafından kullanılıyor olabilir.", 0); }
        catch (UnauthorizedAccessException) { throw new ApiException("Dosyayı okuma izniniz yok.", 0); }
        form.Add(new ByteArrayContent(bytes), "file", Path.GetFileName(filePath));
        HttpResponseMessage response;
        try { response = await Http.PostAsync(Url(path), form); }
        catch (HttpRequestException) { throw new ApiException("Sunucuya ulaşılamadı (" + BaseAddress + ").", 0); }
        catch (TaskCanceledException) { throw new ApiException("Yükleme zamanında tamamlanmadı. Tekrar deneyin.", 0); }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode) return JsonSerializer.Deserialize<JsonElement>(text, Json);
            throw new ApiException(Describe(text, (int)response.StatusCode), (int)response.StatusCode);
        }
    }

    /// <summary>
    /// Central request path: it serializes the body with its runtime type so anonymous objects keep
    /// all their properties, then sends the request and maps the outcome. Status 0 in ApiException
    /// marks a transport failure or timeout.
    /// </summary>
    static async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null, bool login = false)
    {
        using var request = new HttpRequestMessage(method, Url(path));
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);

        HttpResponseMessage response;
        try { response = await Http.SendAsync(request); }
        catch (HttpRequestException) { throw new ApiException("Sunucuya ulaşılamadı (" + BaseAddress + "). Sunucunun çalıştığından emin olun.", 0); }
        catch (TaskCanceledException) { throw new ApiException("Sunucu zamanında yanıt vermedi. Tekrar deneyin.", 0); }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            // An empty successful body returns default. That is null for reference or nullable
            // types, and a default JsonElement whose kind is Undefined for JsonElement.
            if (response.IsSuccessStatusCode)
                return text.Length == 0 ? default! : JsonSerializer.Deserialize<T>(text, Json)!;

            // Clears User and notifies listeners before throwing, so the screen can return to
            // sign-in while the caller still receives an exception.
            if (response.StatusCode == HttpStatusCode.Unauthorized && !login)
            {
                User = null;
                SessionExpired?.Invoke();
                throw new ApiException("Oturum süresi doldu. Yeniden giriş yapın.", 401);
            }
            // Paths starting with /license are exempt, so calls made from the activation screen
            // report their error without reopening that screen.
            if (response.StatusCode == HttpStatusCode.PaymentRequired && !path.StartsWith("/license"))
            {
                var explained = Describe(text, 402);
                LicenseRequired?.Invoke(explained);
                throw new ApiException(explained, 402);
            }

            throw new ApiException(Describe(text, (int)response.StatusCode), (int)response.StatusCode);
        }
    }

    /// Sunucunun yanıtındaki açıklamayı, yoksa durum koduna göre genel bir mesajı döndürür.
    static string Describe(string text, int status)
    {
        // Prefers a non-empty "detail", then a non-empty "title" unless the status is 400. Empty
        // or non-JSON text throws JsonException and falls through to the status table. Example: a
        // 400 with only a title yields "İşlem tamamlanamadı.", while a 404 with the same body
        // returns the title.
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("detail", out var detail) &&
                    detail.GetString() is {Length:>0} explained) return explained;
                if (document.RootElement.TryGetProperty("title", out var brief) &&
                    brief.GetString() is { Length: > 0 } titled && status != 400) return titled;
            }
        }
        catch (JsonException) { }
        // Every status of 500 or above shares one message; unlisted statuses such as 400 or 422
        // get the generic one.
        return status switch
        {
            403 => "Bu işlem için yetkiniz yok.",
            404 => "Kayıt bulunamadı.",
            409 => "Kayıt siz açtıktan sonra değişmiş. Ekranı yenileyip tekrar deneyin.",
            >= 500 => "Sunucuda bir hata oluştu. Tekrar deneyin.",
            _ => "İşlem tamamlanamadı."
        };
    }

    /// Tarihler saatsiz "yyyy-MM-dd" olarak taşınır.
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new DateOnlyConverter() },
        WriteIndented = false
    };

    /// <summary>
    /// Writes DateOnly as a plain yyyy-MM-dd string. On read only the first ten characters are
    /// parsed, so a full timestamp is cut to its date and its time and offset are dropped.
    /// </summary>
    sealed class DateOnlyConverter : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            DateOnly.ParseExact(reader.GetString()![..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
        public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}
