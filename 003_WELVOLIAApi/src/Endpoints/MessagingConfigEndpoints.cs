/*
 * Exposes admin-only endpoints to read, save and test the single stored SMS provider
 * configuration. GET and PUT both return the same response built by Shape, which reports whether
 * secrets are set but never returns them. PUT merges a partial request into the first stored row
 * (or a new one), validates the merged result with MessageSenders.Problem and only then saves it.
 * The test endpoint resolves the active sender from the database, then either checks the account
 * without a recipient or sends a real message through Messaging.DispatchAsync.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// SMS sağlayıcısı ayarları. Şifreler sunucuda korunarak saklanır.
/// </summary>
public static class MessagingConfigEndpoints
{
    /// <summary>
    /// Allowed NetGSM encodings; PUT rejects other non-empty values, and Shape sends this list to
    /// the client as the choices.
    /// </summary>
    private static readonly string[] Encodings = ["TURKISH", "DEFAULT", "UNICODE"];
    private static readonly string[] IysFilters = ["NONE", "BRAND", "RETAILER", "BRAND_AND_RETAILER"];

    /// <summary>
    /// Every field is nullable so PUT works as a partial update: a null field leaves the stored
    /// value unchanged.
    /// </summary>
    public sealed record ConfigRequest(
        string? Provider, string? Username, string? Password,
        string? Sender, string? NetGsmEncoding, string? IysFilter,
        bool? Sandbox, string? Url, string? Key, long? Version);

    public sealed record TestRequest(string? Phone);

    /// <summary>
    /// Builds the response with defaults when no row exists, e.g. provider "Deneme" and encoding
    /// "TURKISH". Passwords and keys are reduced to passwordSet/keySet flags.
    /// </summary>
    private static object Shape(MessagingConfig? c, IMessageSender sender, string? problem) => new
    {
        provider = c?.Provider ?? "Deneme",
        saved = c is not null,
        version = c?.Version,
        netGsm = new
        {
            username = c?.NetGsmUsername ?? "",
            sender = c?.NetGsmSender ?? "",
            encoding = c?.NetGsmEncoding ?? "TURKISH",
            iysFilter = c?.NetGsmIysFilter ?? "NONE",
            sandbox = c?.NetGsmSandbox ?? false,
            passwordSet = !string.IsNullOrEmpty(c?.NetGsmPasswordProtected),
        },
        webhook = new
        {
            url = c?.WebhookUrl ?? "",
            keySet = !string.IsNullOrEmpty(c?.WebhookKeyProtected),
        },
        active = new { name = sender.Name, live = sender.Live },
        problem,
        providers = MessagingProviders.All,
        encodings = Encodings,
        iysFilters = IysFilters,
    };

    public static void MapMessagingConfig(this RouteGroupBuilder api)
    {
        api.MapGet("/messaging/config", async (AppDbContext db, MessageSenders senders, CancellationToken ct) =>
        {
            var config = await db.MessagingConfigs.AsNoTracking().FirstOrDefaultAsync(ct);
            var sender = await senders.ForAsync(db, ct);
            // Problem is only computed for a saved row; with no row the response carries a null
            // problem.
            return Results.Ok(Shape(config, sender, config is null ? null : senders.Problem(config)));
        }).Requires("settings.manage");

        api.MapPut("/messaging/config", async (ConfigRequest req, AppDbContext db, MessageSenders senders, CancellationToken ct) =>
        {
            var provider = req.Provider ?? "Deneme";
            if (!MessagingProviders.All.Contains(provider)) return AuthExtensions.Bad("Geçersiz sağlayıcı.");

            if (!string.IsNullOrEmpty(req.NetGsmEncoding) && !Encodings.Contains(req.NetGsmEncoding))
                return AuthExtensions.Bad("Geçersiz karakter kodlaması.");
            if (!string.IsNullOrEmpty(req.IysFilter) && !IysFilters.Contains(req.IysFilter))
                return AuthExtensions.Bad("Geçersiz İYS süzgeci.");

            // Loaded with tracking, unlike the GET, because this instance is modified and saved.
            var config = await db.MessagingConfigs.FirstOrDefaultAsync(ct);
            var isNew = config is null;
            config ??= new MessagingConfig();

            // Overwrites the tracked original Version with the client's value. If Version is a
            // concurrency token, the save is then checked against the version the client last
            // read.
            if (!isNew && req.Version is { } version)
                db.Entry(config).Property(c => c.Version).OriginalValue = version;

            config.Provider = provider;
            // Null keeps the stored value, but an empty or blank string clears it after Trim.
            // Encoding and IYS filter below need a non-empty value to change.
            if (req.Username is not null) config.NetGsmUsername = req.Username.Trim();
            if (req.Sender is not null) config.NetGsmSender = req.Sender.Trim();
            if (req.NetGsmEncoding is { Length: > 0 }) config.NetGsmEncoding = req.NetGsmEncoding;
            if (req.IysFilter is { Length: > 0 }) config.NetGsmIysFilter = req.IysFilter;
            if (req.Sandbox is { } sandbox) config.NetGsmSandbox = sandbox;

            // Boş bırakmak "değiştirme" demek: şifreyi yeniden girmek zorunda kalmasın diye.
            if (!string.IsNullOrEmpty(req.Password))
                config.NetGsmPasswordProtected = senders.Protect(req.Password!);
            // Key and password are stored only after senders.Protect, and only when non-empty, so
            // an empty key leaves the existing one in place.
            if (req.Url is not null) config.WebhookUrl = req.Url.Trim();
            if (!string.IsNullOrEmpty(req.Key))
                config.WebhookKeyProtected = senders.Protect(req.Key!);

            // Checked after merging, so stored values count too. For example, a 36-character
            // sender header is rejected even if the request omitted the sender.
            if (config.NetGsmUsername.Length > 64 || config.NetGsmSender.Length > 35
                || config.WebhookUrl.Length > 500) return AuthExtensions.Bad("Girilen değer çok uzun.");

            // Runs before Add or save, so a configuration that MessageSenders reports as
            // incomplete is never persisted.
            var problem = senders.Problem(config);
            if (problem is not null) return AuthExtensions.Bad(problem);

            if (isNew) db.MessagingConfigs.Add(config);
            else db.Entry(config).State = EntityState.Modified;

            // For NetGSM the log text also carries the header and, in sandbox, a marker, e.g.
            // "Sağlayıcı: NetGSM · başlık X · deneme ortamı".
            db.Log("Güncelleme", "SMS sağlayıcısı", config.Id, "Sağlayıcı: " + provider
                + (provider == "NetGSM"
                    ? " · başlık " + config.NetGsmSender + (config.NetGsmSandbox ? " · deneme ortamı" : "")
                    : ""));
            await db.SaveChangesAsync(ct);

            // Builds the sender from the in-memory config just saved instead of reloading it with
            // ForAsync.
            return Results.Ok(Shape(config, senders.For(config), null));
        }).Requires("settings.manage");

        // Kayıtlı ayarları denemek: ileti, gerçek gönderimdeki aynı çıkıştan geçer.
        api.MapPost("/messaging/config/test", async (TestRequest req, AppDbContext db,
            ICurrentUser current, MessageSenders senders, CancellationToken ct) =>
        {
            // Uses the stored configuration, not unsaved form values.
            var sender = await senders.ForAsync(db, ct);

            if (string.IsNullOrWhiteSpace(req.Phone))
            {
                // Alıcısız sınama: bağlantı ve hesap bilgileri sağlayıcıda doğrulanır.
                var check = await sender.VerifyAsync(ct);
                // delivered is always false here because no message was sent.
                return Results.Ok(new
                {
                    ok = check.Ok,
                    delivered = false,
                    provider = sender.Name,
                    sender.Live,
                    message = check.Error ?? (sender.Live
                        ? "Bağlantı kuruldu; sağlayıcı bilgileri kabul etti."
                        : "Bağlantı kuruldu. Bu sağlayıcı telefona ileti göndermez."),
                });
            }

            // A null result means the number failed normalization, and the request gets a 400
            // answer.
            var phone = Messaging.NormalizePhone(req.Phone);
            if (phone is null) return AuthExtensions.Bad("Cep telefonu 05XX XXX XX XX biçiminde olmalı.");

            // FirstAsync throws if the current tenant's row is missing.
            var tenant = await db.Tenants.FirstAsync(t => t.Id == current.TenantId, ct);
            var message = new OutboundMessage
            {
                Kind = "Serbest ileti",
                RecipientName = "Deneme iletisi",
                Phone = phone,
                Body = tenant.Name + ": SMS ayarlarınız çalışıyor. Bu bir deneme iletisidir.",
                CreatedByName = current.UserName,
            };
            // Added before dispatch so the status and error set by DispatchAsync are saved
            // together with the log entry.
            db.Messages.Add(message);
            await Messaging.DispatchAsync(message, sender, ct);
            db.Log("Deneme iletisi", "SMS sağlayıcısı", "-", sender.Name + ": " + message.Status);
            await db.SaveChangesAsync(ct);

            // ok is true unless the status is "Hata", and delivered is true only for "Gönderildi".
            // A "Deneme" status means the active sender prepared the message but did not send it.
            return Results.Ok(new
            {
                ok = message.Status != "Hata",
                delivered = message.Status == "Gönderildi",
                provider = sender.Name,
                sender.Live,
                message = message.Status switch
                {
                    "Gönderildi" => "Deneme iletisi sağlayıcıya teslim edildi; birkaç saniye içinde telefona ulaşması gerekir.",
                    "Deneme" => "İleti hazırlandı ama telefona gönderilmedi: etkin sağlayıcı deneme modunda.",
                    _ => message.Error ?? "Deneme iletisi gönderilemedi.",
                },
            });
        }).Requires("settings.manage");
    }
}
