/*
 * Client for the remote licence service, plus the key format rules. NormalizeKey and IsValidKey
 * shape and check keys typed by users, and Mask hides them for display. ActivateAsync posts a key
 * and machine id and sorts the outcome into granted, refused or unreachable. VerifyLease checks a
 * server-signed lease against a public key before its JSON is read. ReportAsync and HeartbeatAsync
 * are best-effort notifications that swallow every error. All calls share the same JSON options
 * and build their endpoints through Url.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WELVOLIA.Licensing;

/// <summary>
/// Lisans sunucusuyla konuşan istemci ve anahtar kuralları. Anahtar biçimi NESTA-XXXX-XXXX-XXXX.
/// Sunucunun imzaladığı belge (lease): base64url(JSON LicenseLease) + "." + base64url(ECDSA P-256 / SHA-256 imza).
/// </summary>
public static partial class LicenseServer
{
    private const string Prefix = "NESTA";
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [GeneratedRegex("^NESTA-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$")]
    private static partial Regex KeyForm();

    /// <summary>Büyük harfe çevirir, ayraçları atar ve NESTA-XXXX-XXXX-XXXX biçiminde yeniden tireler. null → "".</summary>
    public static string NormalizeKey(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Only ASCII letters and digits survive, so spaces, dashes and other separators are gone
        // before the length checks.
        var chars = string.Concat(raw.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit));
        // Twelve characters are taken as the key body without its prefix: 'abcd efgh ijkl' becomes
        // NESTAABCDEFGHIJKL and then NESTA-ABCD-EFGH-IJKL.
        if (chars.Length == 12) chars = Prefix + chars;
        // Anything that is not 17 characters starting with the prefix is returned trimmed and
        // upper-cased but not re-hyphenated, and IsValidKey then rejects it.
        if (chars.Length != 17 || !chars.StartsWith(Prefix, StringComparison.Ordinal)) return raw.Trim().ToUpperInvariant();
        return $"{Prefix}-{chars[5..9]}-{chars[9..13]}-{chars[13..]}";
    }

    public static bool IsValidKey(string? key) => key is not null && KeyForm().IsMatch(key);

    /// <summary>Ekranda gösterim için: ön ek ve son dört karakter kalır, arası yıldızlanır.</summary>
    public static string Mask(string key)
    {
        if (key.Length <= 9) return new string('*', key.Length);
        // Dashes in the middle are kept, so NESTA-ABCD-EFGH-IJKL becomes NESTA-****-****-IJKL; a
        // key of nine characters or fewer is starred completely.
        return key[..5] + string.Concat(key[5..^4].Select(c => c == '-' ? '-' : '*')) + key[^4..];
    }

    /// <summary>
    /// Anahtarı bu bilgisayar için etkinleştirir ya da yoklar. Hiç hata atmaz: ulaşılamazsa Ok=false, Rejected=false;
    /// sunucu açıkça reddederse Rejected=true ile kodu ve mesajı döner.
    /// </summary>
    public static async Task<LicenseReply> ActivateAsync(HttpClient http, string serverUrl, string key, string machineId,
        string? company, CancellationToken ct = default)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(Url(serverUrl, "activate"), new
            {
                product = "WELVOLIA", key, machineId, company, machine = Environment.MachineName
            }, Json, ct);
            if (response.IsSuccessStatusCode)
            {
                // A success body that deserializes to null is reported as not ok and not rejected,
                // the same as an unreachable server.
                var grant = await response.Content.ReadFromJsonAsync<LicenseGrant>(Json, ct);
                return grant is null
                    ? new LicenseReply(false, false, null, "Lisans sunucusunun yanıtı okunamadı.")
                    : new LicenseReply(true, false, null, null, grant);
            }
            // Yalnızca kodlu bir cevap kesin red sayılır; kodsuz hata (vekil sunucu, bakım...) ulaşılamamak gibidir.
            var refusal = await ReadRefusalAsync(response, ct);
            return refusal is { Code: { Length: > 0 } code }
                ? new LicenseReply(false, true, code, refusal.Message ?? "Lisans sunucusu bu anahtarı reddetti.")
                : new LicenseReply(false, false, null, $"Lisans sunucusu şu an yanıt vermiyor ({(int)response.StatusCode}). Daha sonra yeniden deneyin.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                   or NotSupportedException or InvalidOperationException)
        {
            return new LicenseReply(false, false, null,
                "Lisans sunucusuna ulaşılamadı. İnternet bağlantınızı denetleyip yeniden deneyin.");
        }
    }

    /// <summary>Sunucunun imzasını açık anahtarla (SubjectPublicKeyInfo, base64) doğrular; geçersizse null.</summary>
    public static LicenseLease? VerifyLease(string? lease, string publicKeyB64)
    {
        if (string.IsNullOrWhiteSpace(lease)) return null;
        // A lease must be exactly two dot-separated base64url parts: the payload, then the
        // signature.
        var parts = lease.Trim().Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var payload = FromBase64Url(parts[0]);
            var signature = FromBase64Url(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyB64), out _);
            // Key sizes other than 256 bits are refused before any verification is attempted.
            if (ecdsa.KeySize != 256) return null;
            // The signature is accepted in either the fixed-width r||s form, which is the .NET
            // default, or the DER-encoded form.
            var ok = ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)
                     || ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            // The payload bytes are deserialized only after the signature over them has verified;
            // a JSON null payload also yields null.
            return ok ? JsonSerializer.Deserialize<LicenseLease>(payload, Json) : null;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Bir güvenlik olayını sunucuya bildirir; beklenmez, hiç hata atmaz.</summary>
    public static async Task ReportAsync(HttpClient http, string url, string? key, string machineId, string code, string detail)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(Url(url, "report"), new
            {
                product = "WELVOLIA", key, machineId, code, detail, machine = Environment.MachineName
            }, Json);
        }
        catch (Exception) { /* bildirim en iyi çabadır */ }
    }

    /// <summary>Canlılık bildirimi; sonucu önemsenmez, hiç hata atmaz.</summary>
    public static async Task HeartbeatAsync(HttpClient http, string url, string key, string machineId, CancellationToken ct)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(Url(url, "heartbeat"), new
            {
                product = "WELVOLIA", key, machineId, machine = Environment.MachineName
            }, Json, ct);
        }
        catch (Exception) { /* bildirim en iyi çabadır */ }
    }

    private sealed record Refusal(string? Code, string? Message);

    private static async Task<Refusal?> ReadRefusalAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // A refusal body that is not JSON becomes null, which ActivateAsync treats as a temporary
        // failure.
        try { return await response.Content.ReadFromJsonAsync<Refusal>(Json, ct); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { return null; }
    }

    private static string Url(string serverUrl, string action) => serverUrl.TrimEnd('/') + "/api/v1/" + action;

    private static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Padding restores the length to a multiple of four: a 22-character segment gets two '='
        // characters, and a 24-character one gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
