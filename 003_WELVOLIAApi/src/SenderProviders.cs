/*
 * Provides the send outcome record and two IMessageSender implementations. One is a simulator that
 * succeeds without I/O and marks results as simulated, and the other posts JSON to a configured
 * URL. The webhook sender catches network errors and timeouts and returns them as a SendResult
 * carrying a Turkish message instead of throwing. It turns a non-success status into an error that
 * names the code.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace WELVOLIA.Api;

/// <summary>
/// The outcome of a send or verification. A provider that answers "no" is a
/// normal answer, reported here rather than thrown.
/// </summary>
public sealed record SendResult(bool Ok, bool Simulated, string? Error = null);

/// <summary>
/// Accepts every message locally without any network hop.
/// </summary>
public sealed class SimulatedSender : IMessageSender
{
    /// <summary>
    /// "Deneme" is also the provider name MessageSenders falls back to when configuration names
    /// none.
    /// </summary>
    public string Name => "Deneme";
    public bool Live => false;
    public Task<SendResult> SendAsync(string phone, string text, CancellationToken ct)
        => Task.FromResult(new SendResult(true, true, null));
    public Task<SendResult> VerifyAsync(CancellationToken ct)
        => Task.FromResult(new SendResult(true, true, null));
}

public sealed class WebhookSender(HttpClient http, string url, string? apiKey) : IMessageSender
{
    public string Name => "Webhook";
    public bool Live => true;

    public async Task<SendResult> VerifyAsync(CancellationToken ct)
    {
        try
        {
            // The HEAD response status is not inspected, so any answer at all counts as reachable.
            using var ping = await http.SendAsync(new(HttpMethod.Head, url), ct);
            return new(true, false, "Adrese ulaşıldı. Hesap bilgisini sınamak için bir numaraya deneme iletisi gönderin.");
        }
        catch (HttpRequestException) { return new(false, false, "Sağlayıcı adresine ulaşılamadı."); }
        catch (TaskCanceledException) { return new(false, false, "Sağlayıcı zamanında yanıt vermedi."); }
    }

    public async Task<SendResult> SendAsync(string phone, string text, CancellationToken ct)
    {
        try
        {
            // The body is a JSON object with phone, text and kind "sms".
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new { phone, text, kind = "sms" })
            };
            await request.Content.LoadIntoBufferAsync();   // a generic body stream is not seekable: retries need it
            // The bearer header is added only when a non-blank key is present.
            if (!string.IsNullOrWhiteSpace(apiKey))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            using var response = await http.SendAsync(request, ct);
            // For example, a 503 reply becomes "Sağlayıcı 503 döndü." Both the HttpClient timeout
            // and cancellation through ct surface as TaskCanceledException and are reported as no
            // timely reply.
            return response.IsSuccessStatusCode
                ? new(true, false, null)
                : new(false, false, $"Sağlayıcı {(int)response.StatusCode} döndü.");
        }
        catch (HttpRequestException) { return new(false, false, "Sağlayıcıya ulaşılamadı."); }
        catch (TaskCanceledException) { return new(false, false, "Sağlayıcı zamanında yanıt vermedi."); }
    }
}
