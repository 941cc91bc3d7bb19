using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace WELVOLIA.Api;

/// NetGSM SMS: an OAuth token, then /sms/v3/send with one recipient per request,
/// carrying the configured sender, encoding and IYS filter.
public sealed class NetGsmSender : IMessageSender
{
    private readonly HttpClient http;
    private readonly NetGsmOptions opt;
    /// <summary>
    /// Guards _token and _tokenExpiresUtc, which concurrent sends share.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first login. TokenAsync checks it before reusing a token.
    /// </summary>
    private string _token = null!;
    private DateTime _tokenExpiresUtc;

    public NetGsmSender(HttpClient http, NetGsmOptions options) { this.http = http; opt = options; }

    /// <summary>
    /// The sandbox is recognised only by "sandbox" appearing in the base URL, and Live and Name
    /// follow from it.
    /// </summary>
    private bool Sandbox => opt.BaseUrl.Contains("sandbox", StringComparison.OrdinalIgnoreCase);

    public string Name => Sandbox ? "NetGSM (deneme ortamı)" : "NetGSM";
    public bool Live => !Sandbox;

    public async Task<SendResult> SendAsync(string phone, string text, CancellationToken ct)
    {
        try
        {
            using var first = await PostSendAsync(phone, text, renew: false, ct);

            // A token can be revoked ahead of its stated expiry; renew once, then report
            // whatever the second attempt says.
            if (first.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                return await ReadAsync(first, ct);

            // renew: true forces a fresh login even if the cached token has not reached
            // _tokenExpiresUtc.
            using var second = await PostSendAsync(phone, text, renew: true, ct);
            return await ReadAsync(second, ct);
        }
        catch (NetGsmLoginException ex) { return new SendResult(false, false, ex.Message); }
        catch (HttpRequestException) { return new SendResult(false, false, "NetGSM'e ulaşılamadı."); }
        catch (TaskCanceledException) { return new SendResult(false, false, "NetGSM zamanında yanıt vermedi."); }
        catch (JsonException) { return new SendResult(false, false, "NetGSM'den beklenmeyen bir yanıt geldi."); }
    }

    /// Used to check the credentials without sending anything.
    public async Task<SendResult> VerifyAsync(CancellationToken ct)
    {
        try
        {
            await TokenAsync(renew: true, ct);
            // A sandbox login succeeds but carries a note that nothing reaches a phone.
            return new SendResult(true, Sandbox, Sandbox ? "NetGSM deneme ortamına giriş yapıldı. Bu ortam telefona ileti göndermez." : null);
        }
        catch (NetGsmLoginException ex) { return new SendResult(false, false, ex.Message); }
        catch (HttpRequestException) { return new SendResult(false, false, "NetGSM'e ulaşılamadı."); }
        catch (TaskCanceledException) { return new SendResult(false, false, "NetGSM zamanında yanıt vermedi."); }
        catch (JsonException) { return new SendResult(false, false, "NetGSM'den beklenmeyen bir yanıt geldi."); }
    }

    private async Task<HttpResponseMessage> PostSendAsync(string phone, string text, bool renew, CancellationToken ct)
    {
        var token = await TokenAsync(renew, ct);

        var request = new HttpRequestMessage(HttpMethod.Post, opt.BaseUrl + "/sms/v3/send")
        {
            Content = JsonContent.Create(new
            {
                sender = opt.Sender,
                messages = new[] { new { text, recipient = "+" + phone } },
                encoding = opt.Encoding,
                iysFilter = opt.IysFilter,
            }),
        };
        // Buffering the serialised JSON lets the body go out with a known length rather than
        // streamed.
        await request.Content.LoadIntoBufferAsync();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return await http.SendAsync(request, ct);
    }

    private async Task<string> TokenAsync(bool renew, CancellationToken ct)
    {
        // Concurrent callers share one login instead of each logging in on its own.
        await _gate.WaitAsync(ct);
        try
        {
            // A cached token is reused only when renewal is not forced and its shortened expiry
            // has not passed.
            if (!renew && _token is not null && DateTime.UtcNow < _tokenExpiresUtc) return _token;

            var login = new HttpRequestMessage(HttpMethod.Post, opt.BaseUrl + "/auth/v3/token")
            {
                Content = JsonContent.Create(new { username = opt.Username, password = opt.Password, scope = "sms" }),
            };
            using (login)
            {
                await login.Content.LoadIntoBufferAsync();
                login.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using var response = await http.SendAsync(login, ct);
                var body = await response.Content.ReadAsStringAsync(ct);

                // The public methods turn this into a failed SendResult carrying the Turkish text.
                if (!response.IsSuccessStatusCode) throw new NetGsmLoginException(LoginError(body, (int)response.StatusCode));

                using var doc = JsonDocument.Parse(body);
                _token = doc.RootElement.GetProperty("access_token").GetString() ?? throw new NetGsmLoginException("NetGSM belirteç vermedi.");
                // A missing or non-integer expires_in is taken as 3600 seconds.
                var ttl = doc.RootElement.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var s) ? s : 3600;
                // Renew a little before the stated expiry so an in-flight send never carries one that dies.
                _tokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, ttl - Math.Min(300, ttl / 10)));
                return _token;
            }
        }
        finally { _gate.Release(); }
    }

    private static async Task<SendResult> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        // An empty body yields no document, so a success status with an empty body counts as
        // accepted.
        using var doc = body.Length > 0 ? JsonDocument.Parse(body) : null;
        var root = doc?.RootElement;

        if (response.IsSuccessStatusCode)
        {
            // A missing "accepted" counts as 1, so only an explicit 0 or less is treated as a
            // rejection.
            if ((root?.TryGetProperty("accepted", out var accepted) is true && accepted.TryGetInt32(out var count) ? count : 1) > 0)
                return new SendResult(true, false, null);

            // Only the first rejected item's reason is used, which covers the single recipient
            // each request carries.
            var reason = root?.TryGetProperty("rejectedItems", out var items) is true && items.ValueKind == JsonValueKind.Array && items.GetArrayLength() > 0 && items[0].TryGetProperty("reason", out var r)
                ? r.GetString() ?? ""
                : "";
            return new SendResult(false, false, RejectText(reason));
        }

        // A non-success response without "code" falls through to the status-based text.
        var code = root?.TryGetProperty("code", out var c) is true ? c.GetString() ?? "" : "";
        var message = root?.TryGetProperty("message", out var m) is true ? m.GetString() ?? "" : "";
        return new SendResult(false, false, SendError(code, message, (int)response.StatusCode));
    }

    /// <summary>
    /// An unknown reason gets the generic rejection text.
    /// </summary>
    private static string RejectText(string reason) => reason switch
    {
        "INVALID_RECIPIENT" => "NetGSM alıcı numarasını geçersiz buldu.",
        "MESSAGE_TOO_LONG" => "İleti NetGSM'in uzunluk sınırını aşıyor.",
        "INVALID_MESSAGE" => "NetGSM ileti metnini kabul etmedi.",
        "DUPLICATE_RECIPIENT" => "Aynı alıcı aynı gönderimde birden fazla kez yer alıyor.",
        "NO_INTERNATIONAL_PERMISSION" => "Hesabın yurt dışı gönderim izni yok.",
        _ => "NetGSM iletiyi reddetti.",
    };

    /// <summary>
    /// RATE_LIMITED is split on "suspended" in the message, because a suspended account and a
    /// temporary limit share the code.
    /// </summary>
    private static string SendError(string code, string message, int status) => code switch
    {
        "REJECTED_HEADER" => "NetGSM gönderici başlığını kabul etmedi; başlık hesapta tanımlı olmalı ve büyük/küçük harf dahil birebir yazılmalı.",
        "REJECTED_IYS" => "NetGSM İYS süzgecini uygulayamadı; hesabın İYS ayarı ya da başlığın marka kodu eksik.",
        "NO_DELIVERABLE_MESSAGES" => "NetGSM iletiyi reddetti (alıcı ya da metin geçersiz).",
        "RATE_LIMITED" => message.Contains("suspended", StringComparison.OrdinalIgnoreCase) ? "NetGSM hesabında gönderim askıya alınmış." : "NetGSM gönderim sınırı aşıldı; biraz sonra yeniden denenecek.",
        "FORBIDDEN" => "NetGSM hesabı bu işlem için etkin değil (SMS hizmeti ya da API izni kapalı olabilir).",
        "UNAUTHENTICATED" => "NetGSM oturumu kabul etmedi.",
        "INVALID_REQUEST" or "INVALID_SEND_WINDOW" => "NetGSM isteği geçersiz buldu.",
        "SERVICE_UNAVAILABLE" or "INTERNAL_ERROR" => "NetGSM şu an hizmet veremiyor.",
        _ => $"NetGSM {status} döndü.",
    };

    private static string LoginError(string body, int status)
    {
        // A body that is not JSON leaves code empty and falls to the status-based text.
        string code = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("code", out var c)) code = c.GetString() ?? "";
        }
        catch (JsonException) { }

        return code switch
        {
            "invalid_credentials" => "NetGSM kullanıcı adı ya da şifresi hatalı.",
            "login_not_permitted" or "api_access_denied" or "sub_user_not_permitted" => "NetGSM hesabında API erişimi açık değil.",
            "country_not_allowed" or "ip_not_allowed" => "NetGSM bu sunucunun IP adresine izin vermiyor; adres NetGSM panelinden tanımlanmalı.",
            "account_inactive" or "service_not_activated" => "NetGSM hesabı ya da SMS hizmeti etkin değil.",
            "rate_limited" or "too_many_failed_attempts" => "NetGSM girişi geçici olarak sınırladı; biraz sonra yeniden denenecek.",
            _ => $"NetGSM girişi başarısız ({status}).",
        };
    }

    /// <summary>
    /// Private, so only login failures are caught as this type and reported with their own text.
    /// </summary>
    private sealed class NetGsmLoginException(string message) : Exception(message);
}

/// NetGSM settings as they come from the configuration.
public sealed record NetGsmOptions(string BaseUrl, string Username, string Password, string Sender, string Encoding, string IysFilter)
{
    /// Reads the settings; a missing login or sender names what is missing.
    public static NetGsmOptions From(IConfiguration configuration)
    {
        // A missing or empty value stops start-up with a message naming the exact key.
        string Need(string key)
        {
            var v = configuration["Messaging:NetGSM:" + key];
            return string.IsNullOrEmpty(v)
                ? throw new InvalidOperationException("Messaging:NetGSM:" + key + " is required when Messaging:Provider is NetGSM.")
                : v;
        }

        // The trailing slash is trimmed because the paths are appended with a leading "/".
        // Otherwise "…/" plus "/sms/v3/send" would double it.
        return new NetGsmOptions(
            BaseUrl: (configuration["Messaging:NetGSM:BaseUrl"] ?? "https://ext-api.netgsm.com.tr").TrimEnd('/'),
            Username: Need("Username"),
            Password: Need("Password"),
            Sender: Need("Sender"),
            Encoding: configuration["Messaging:NetGSM:Encoding"] ?? "TURKISH",
            IysFilter: configuration["Messaging:NetGSM:IysFilter"] ?? "NONE");
    }
}
