/*
 * Sends one SMS per call through an HTTP API and turns every outcome into a SendResult with a
 * user-facing message. Each send first gets a bearer token from TokenAsync, which caches it in
 * shared fields guarded by a one-slot semaphore. PostSendAsync then builds and posts the message,
 * and ReadAsync interprets the reply. Error codes from the service are mapped to fixed texts by
 * RejectText, SendError and LoginError. Network, timeout and JSON parsing failures are caught in
 * the two public methods.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace WELVOLIA.Api;

/// <summary>
/// Sends SMS through NetGSM's JSON API:
///   POST /auth/v3/token  { usercode, password, appname }         -> { access_token, expires_in }
///   POST /sms/v3/send    Authorization: Bearer …  { header, messages:[{msg,no}], encoding, iysfilter }
///
/// The token is cached for its lifetime and renewed on a 401. A rejected message is reported through
/// <see cref="SendResult"/> and never thrown.
/// </summary>
public sealed partial class NetGsmSender : IMessageSender
{
    private readonly HttpClient _http;
    private readonly NetGsmOptions _options;
    /// <summary>
    /// Lets only one caller at a time check or refresh the token, so concurrent sends do not log in
    /// in parallel and _token and _tokenExpiresUtc are always written as a pair.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _token;
    private DateTime _tokenExpiresUtc;

    public NetGsmSender(HttpClient http, NetGsmOptions options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>
    /// Matches on the substring "sandbox" in the base URL, ignoring case; Name, Live and
    /// VerifyAsync all follow this flag.
    /// </summary>
    private bool Sandbox => _options.BaseUrl.Contains("sandbox", StringComparison.OrdinalIgnoreCase);

    public string Name => Sandbox ? "NetGSM (deneme ortamı)" : "NetGSM";
    public bool Live => !Sandbox;

    /// <summary>
    /// Makes at most two send attempts, and the second only after a 401. If that retry also returns
    /// 401, ReadAsync reports it as an ordinary failed result.
    /// </summary>
    public async Task<SendResult> SendAsync(string phone, string text, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage first = await PostSendAsync(phone, text, renew: false, ct);
            // Every status other than 401, error statuses included, is read directly and not
            // retried.
            if (first.StatusCode != HttpStatusCode.Unauthorized)
                return await ReadAsync(first, ct);

            // The cached token was rejected before its stated expiry (rotated or revoked); take a new one.
            using HttpResponseMessage second = await PostSendAsync(phone, text, renew: true, ct);
            return await ReadAsync(second, ct);
        }
        catch (NetGsmLoginException ex) { return new SendResult(false, false, ex.Message); }
        catch (HttpRequestException)    { return new SendResult(false, false, "NetGSM'e ulaşılamadı."); }
        catch (TaskCanceledException)   { return new SendResult(false, false, "NetGSM zamanında yanıt vermedi."); }
        catch (JsonException)           { return new SendResult(false, false, "NetGSM'den beklenmeyen bir yanıt geldi."); }
    }

    /// <summary>Logs in without spending an SMS.</summary>
    public async Task<SendResult> VerifyAsync(CancellationToken ct)
    {
        try
        {
            // Passing renew: true forces a real login even when a cached token is still valid, so
            // this checks the credentials and also refreshes the cache.
            await TokenAsync(renew: true, ct);
            return new SendResult(true, Sandbox,
                Sandbox ? "NetGSM deneme ortamına giriş yapıldı. Bu ortam telefona ileti göndermez." : null);
        }
        catch (NetGsmLoginException ex) { return new SendResult(false, false, ex.Message); }
        catch (HttpRequestException)    { return new SendResult(false, false, "NetGSM'e ulaşılamadı."); }
        catch (TaskCanceledException)   { return new SendResult(false, false, "NetGSM zamanında yanıt vermedi."); }
        catch (JsonException)           { return new SendResult(false, false, "NetGSM'den beklenmeyen bir yanıt geldi."); }
    }

    /// <summary>
    /// The number is sent with a leading plus, so phone is expected as bare digits: "905551112233"
    /// goes out as "+905551112233".
    /// </summary>
    private async Task<HttpResponseMessage> PostSendAsync(string phone, string text, bool renew, CancellationToken ct)
    {
        string token = await TokenAsync(renew, ct);

        var request = new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl + "/sms/v3/send")
        {
            Content = JsonContent.Create(new
            {
                header = _options.Sender,
                messages = new[] { new { msg = text, no = $"+{phone}" } },
                encoding = _options.Encoding,
                iysfilter = _options.IysFilter,
            }),
        };

        // HttpRequestMessage is single-send; a fresh one is built per attempt.
        await request.Content!.LoadIntoBufferAsync();

        // The token is taken before the request is built, so a forced renewal happens once per
        // attempt.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // A timeout configured on the HttpClient surfaces as TaskCanceledException, which
        // SendAsync turns into a failed result.
        return await _http.SendAsync(request, ct);
    }

    /// <summary>
    /// Returns the cached token while it is valid and renew is false. Otherwise it logs in, stores
    /// the new token and its adjusted expiry, and returns the token. A failed login throws
    /// NetGsmLoginException, and the semaphore is released in every case.
    /// </summary>
    private async Task<string> TokenAsync(bool renew, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // _tokenExpiresUtc already holds a safety margin, so a token is dropped shortly before
            // the expiry the service stated.
            if (!renew && _token is not null && DateTime.UtcNow < _tokenExpiresUtc)
                return _token;

            var request = new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl + "/auth/v3/token")
            {
                Content = JsonContent.Create(new { usercode = _options.Username, password = _options.Password, appname = "sms" }),
            };
            using (request)
            {
                await request.Content!.LoadIntoBufferAsync();
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using HttpResponseMessage response = await _http.SendAsync(request, ct);
                string body = await response.Content.ReadAsStringAsync(ct);

                // The body of a failed login is passed to LoginError so the service's error code
                // can choose the message.
                if (!response.IsSuccessStatusCode)
                    throw new NetGsmLoginException(LoginError(body, (int)response.StatusCode));

                using JsonDocument doc = JsonDocument.Parse(body);
                _token = doc.RootElement.GetProperty("access_token").GetString()
                         ?? throw new NetGsmLoginException("NetGSM belirteç vermedi.");

                // Falls back to 3600 seconds when expires_in is missing or is not an Int32.
                int expiresIn = doc.RootElement.TryGetProperty("expires_in", out JsonElement e) && e.TryGetInt32(out int n) ? n : 3600;
                // Subtracts a tenth of the lifetime, capped at 300 seconds, with a floor of 60
                // seconds. Examples: 3600 gives 3600 − 300 = 3300; 600 gives 600 − 60 = 540; 30
                // gives 30 − 3 = 27, which the floor raises to 60.
                _tokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn - Math.Min(300, expiresIn / 10)));
                return _token;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// An empty body leaves root null. A success status with no "accepted" field then counts as one
    /// accepted message, while a non-JSON body throws JsonException, which the caller catches.
    /// </summary>
    private static async Task<SendResult> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string body = await response.Content.ReadAsStringAsync(ct);
        using JsonDocument? doc = body.Length > 0 ? JsonDocument.Parse(body) : null;
        JsonElement? root = doc?.RootElement;

        if (response.IsSuccessStatusCode)
        {
            // Only a count of zero or less on a success status is treated as a rejection.
            int accepted = root is { } r && r.TryGetProperty("accepted", out JsonElement a) && a.TryGetInt32(out int c) ? c : 1;
            if (accepted > 0)
                return new SendResult(true, false);

            // Only the first rejected item's reason is used, since each request carries a single
            // message. A missing reason becomes empty and falls to the generic text.
            string reason = root is { } rr
                && rr.TryGetProperty("rejectedItems", out JsonElement items)
                && items.ValueKind == JsonValueKind.Array && items.GetArrayLength() > 0
                && items[0].TryGetProperty("reason", out JsonElement br) ? br.GetString() ?? "" : "";
            return new SendResult(false, false, RejectText(reason));
        }

        // Missing code or message fields become empty strings, so the reply falls to the default
        // case, which shows the HTTP status.
        string code = root is { } r1 && r1.TryGetProperty("code", out JsonElement c1) ? c1.GetString() ?? "" : "";
        string message = root is { } r2 && r2.TryGetProperty("message", out JsonElement m2) ? m2.GetString() ?? "" : "";
        return new SendResult(false, false, SendError(code, message, (int)response.StatusCode));
    }

    /// <summary>
    /// Unknown or empty reasons give the generic rejection text.
    /// </summary>
    private static string RejectText(string reason) => reason switch
    {
        "INVALID_RECIPIENT"         => "NetGSM alıcı numarasını geçersiz buldu.",
        "MESSAGE_TOO_LONG"          => "İleti NetGSM'in uzunluk sınırını aşıyor.",
        "INVALID_MESSAGE"           => "NetGSM ileti metnini kabul etmedi.",
        "DUPLICATE_RECIPIENT"       => "Aynı alıcı aynı gönderimde birden fazla kez yer alıyor.",
        "NO_INTERNATIONAL_PERMISSION" => "Hesabın yurt dışı gönderim izni yok.",
        _                           => "NetGSM iletiyi reddetti.",
    };

    /// <summary>
    /// Maps the service's upper-case error codes. For RATE_LIMITED, a message containing
    /// "suspended" (ignoring case) separates a suspended account from a temporary limit. With no
    /// code, a 502 reply, for example, yields the default text containing 502.
    /// </summary>
    private static string SendError(string code, string message, int status)
    {
        return code switch
        {
            "REJECTED_HEADER"     => "NetGSM gönderici başlığını kabul etmedi; başlık hesapta tanımlı olmalı ve büyük/küçük harf dahil birebir yazılmalı.",
            "REJECTED_IYS"        => "NetGSM İYS süzgecini uygulayamadı; hesabın İYS ayarı ya da başlığın marka kodu eksik.",
            "NO_DELIVERABLE_MESSAGES" => "NetGSM iletiyi reddetti (alıcı ya da metin geçersiz).",
            "RATE_LIMITED"        => message.Contains("suspended", StringComparison.OrdinalIgnoreCase)
                                        ? "NetGSM hesabında gönderim askıya alınmış."
                                        : "NetGSM gönderim sınırı aşıldı; biraz sonra yeniden denenecek.",
            "FORBIDDEN"           => "NetGSM hesabı bu işlem için etkin değil (SMS hizmeti ya da API izni kapalı olabilir).",
            "UNAUTHENTICATED"     => "NetGSM oturumu kabul etmedi.",
            "INVALID_REQUEST" or "INVALID_SEND_WINDOW" => "NetGSM isteği geçersiz buldu.",
            "SERVICE_UNAVAILABLE" or "INTERNAL_ERROR" => "NetGSM şu an hizmet veremiyor.",
            _                     => $"NetGSM {status} döndü.",
        };
    }

    /// <summary>
    /// The login endpoint uses lower-case codes. A body that is not JSON is ignored, leaving the
    /// code empty, so the default text with the status number is used.
    /// </summary>
    private static string LoginError(string body, int status)
    {
        string code = "";
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("code", out JsonElement c))
                code = c.GetString() ?? "";
        }
        catch (JsonException) { }

        return code switch
        {
            "invalid_credentials"             => "NetGSM kullanıcı adı ya da şifresi hatalı.",
            "login_not_permitted" or "api_access_denied" or "sub_user_not_permitted"
                                              => "NetGSM hesabında API erişimi açık değil.",
            "country_not_allowed" or "ip_not_allowed"
                                              => "NetGSM bu sunucunun IP adresine izin vermiyor; adres NetGSM panelinden tanımlanmalı.",
            "account_inactive" or "service_not_activated"
                                              => "NetGSM hesabı ya da SMS hizmeti etkin değil.",
            "rate_limited" or "too_many_failed_attempts"
                                              => "NetGSM girişi geçici olarak sınırladı; biraz sonra yeniden denenecek.",
            _                                 => $"NetGSM girişi başarısız ({status}).",
        };
    }

    /// <summary>
    /// Carries an already-formatted message. SendAsync and VerifyAsync catch it and return that
    /// message as a failed result.
    /// </summary>
    private sealed class NetGsmLoginException : Exception
    {
        public NetGsmLoginException(string message) : base(message) { }
    }
}
