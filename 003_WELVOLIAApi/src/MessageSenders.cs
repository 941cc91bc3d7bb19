using System.Collections.Concurrent;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>
/// Resolves the SMS sender for a tenant from its stored settings, keeping one
/// sender per tenant and settings version while sharing one HTTP client pool.
/// </summary>
public sealed class MessageSenders(
    IHttpClientFactory clients, IConfiguration configuration, IDataProtectionProvider protection)
{
    // Purpose string is the contract: changing it orphans every stored secret.
    private readonly IDataProtector _protector = protection.CreateProtector("WELVOLIA.Messaging.Secrets.v1");

    /// <summary>
    /// The result is only readable through the same purpose string and key ring.
    /// </summary>
    public string Protect(string secret) => _protector.Protect(secret);

    private string? Unprotect(string? stored)
    {
        // Null or empty stored values mean no secret was saved.
        if (string.IsNullOrEmpty(stored)) return null;
        // A value protected with another key ring or purpose reads as missing rather than
        // throwing, so the caller asks for it again.
        try { return _protector.Unprotect(stored); }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    // One sender per tenant and configuration version, so a settings edit
    // reaches only the tenant that changed.
    private readonly ConcurrentDictionary<Guid, (long Version, IMessageSender Sender)> _cache = new();
    /// <summary>
    /// Built once on first use; a later configuration change needs a restart to take effect.
    /// </summary>
    private IMessageSender? _noUi;

    /// <summary>
    /// A trailing slash is removed so paths can be appended with their own leading slash.
    /// </summary>
    private string NetGsmBaseUrl =>
        (configuration["Messaging:NetGSM:BaseUrl"] ?? "https://ext-api.netgsm.com.tr").TrimEnd('/');

    // With no settings row at all the application configuration decides.
    private IMessageSender NoUi => _noUi ??= Build(configuration["Messaging:Provider"] ?? "Deneme",
        () => NetGsmOptions.From(configuration),
        () => (configuration["Messaging:Webhook:Url"]
                ?? throw new InvalidOperationException("Messaging:Webhook:Url is required when Messaging:Provider is Webhook."),
            configuration["Messaging:Webhook:ApiKey"]));

    private IMessageSender Build(string provider,
        Func<NetGsmOptions> netgsm, Func<(string Url, string? ApiKey)> webhook)
    {
        // Clients come from the factory so handlers are pooled across all senders.
        var http = clients.CreateClient("messaging");
        // Provider names match without regard to case here, while Problem matches them exactly.
        if (provider.Equals("NetGSM", StringComparison.OrdinalIgnoreCase))
            return new NetGsmSender(http, netgsm());
        if (provider.Equals("Webhook", StringComparison.OrdinalIgnoreCase))
        {
            var (url, apiKey) = webhook();
            return new WebhookSender(http, url, apiKey);
        }
        return new SimulatedSender();
    }

    /// <summary>Why the stored settings cannot send, or null when they can.</summary>
    public string? Problem(MessagingConfig config)
    {
        switch (config.Provider)
        {
            case "NetGSM":
                // Username and sender header must be present before the password is checked.
                if (string.IsNullOrWhiteSpace(config.NetGsmUsername) || string.IsNullOrWhiteSpace(config.NetGsmSender))
                    return "NetGSM kullanıcı adı ve gönderici başlığı girilmeli.";
                return Unprotect(config.NetGsmPasswordProtected) is null
                    ? "NetGSM şifresi kayıtlı değil ya da okunamıyor; yeniden girilmeli."
                    : null;
            case "Webhook":
                // Only absolute http or https addresses pass; a relative path or another scheme is
                // refused.
                if (!Uri.TryCreate(config.WebhookUrl, UriKind.Absolute, out var uri)
                    || uri.Scheme is not ("https" or "http"))
                    return "Geçerli bir sağlayıcı adresi (https://…) girilmeli.";
                return null;
            default:
                // The simulator and unknown providers need no settings, so they never report a
                // problem.
                return null;
        }
    }

    /// <summary>
    /// The sender built from the stored settings; settings that cannot send
    /// fall back to the simulator.
    /// </summary>
    public IMessageSender For(MessagingConfig config)
    {
        // A matching version reuses the sender; any settings save that raises the version rebuilds
        // it.
        if (_cache.TryGetValue(config.TenantId, out var cached) && cached.Version == config.Version)
            return cached.Sender;

        // Settings with a problem are stored as the simulator, so sends succeed as simulated until
        // the settings are fixed.
        var sender = Problem(config) is null
            ? Build(config.Provider,
                () => new NetGsmOptions(
                    config.NetGsmSandbox ? "https://ext-sandbox.netgsm.com.tr" : NetGsmBaseUrl,
                    config.NetGsmUsername.Trim(), Unprotect(config.NetGsmPasswordProtected)!,
                    config.NetGsmSender.Trim(),
                    string.IsNullOrWhiteSpace(config.NetGsmEncoding) ? "TURKISH" : config.NetGsmEncoding,
                    string.IsNullOrWhiteSpace(config.NetGsmIysFilter) ? "NONE" : config.NetGsmIysFilter),
                () => (config.WebhookUrl.Trim(), Unprotect(config.WebhookKeyProtected)))
            : new SimulatedSender();

        // The entry is replaced per tenant, so only the newest version stays cached.
        _cache[config.TenantId] = (config.Version, sender);
        return sender;
    }

    /// <summary>
    /// The sender for the tenant behind this request: the stored settings when
    /// there are any, otherwise the application configuration.
    /// </summary>
    public async Task<IMessageSender> ForAsync(AppDbContext db, CancellationToken ct)
    {
        // The first row is taken; the tenant filter on the context is expected to leave only this
        // tenant's row.
        var config = await db.MessagingConfigs.AsNoTracking().FirstOrDefaultAsync(ct);
        return config is null ? NoUi : For(config);
    }
}
