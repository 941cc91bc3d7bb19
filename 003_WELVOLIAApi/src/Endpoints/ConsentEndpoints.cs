/*
 * Serves the consent disclosure text and each owner's consent history over HTTP, and backfills
 * history records from owner flags. Saved texts are numbered ConsentText rows, and the highest
 * number is the active version. When no row exists, the built-in default is served, with its
 * {klinik} placeholder replaced by the current tenant's name. Consent changes update flags on the
 * owner and append dated ConsentRecord rows, and KVKK grant or withdrawal records point to the
 * text version in force. BackfillAsync adds records for owners whose flags are set but who have no
 * record of that kind yet.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Api;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// KVKK rıza kayıtları ve aydınlatma metni. Metin, klinik ayarlarında düzenlenebilir;
/// her kaydetmede eski sürüm bozulmaz, yeni sürüm eklenir.
/// </summary>
public static class ConsentEndpoints
{
    /// <summary>Rızanın alınabileceği yöntemler.</summary>
    public static readonly string[] Methods = { "Islak imzalı form", "Sözlü beyan", "Telefon", "E-posta / mesaj" };

    /// <summary>
    /// Upper bound on a saved body's length, checked after normalisation in the PUT handler and
    /// sent to clients as maxLength.
    /// </summary>
    public const int MaxLength = 8000;

    public sealed record TextRequest(string Body);

    public sealed record ConsentRequest(bool? Kvkk, bool? Messaging, string? Method, string? Note);

    /// <summary>
    /// Only the rendered field gets the tenant name in place of {klinik}; body and defaultText keep
    /// the raw placeholder.
    /// </summary>
    public const string DefaultText =
        "{klinik} olarak, 6698 sayılı Kişisel Verilerin Korunması Kanunu (KVKK) kapsamında veri sorumlusu sıfatıyla; adınız, soyadınız, telefon, e-posta ve adres bilgileriniz ile hayvanınıza ait sağlık ve tedavi kayıtlarını; muayene, tedavi, aşı ve randevu hizmetlerinin yürütülmesi, kayıtların tutulması, yasal yükümlülüklerin yerine getirilmesi ve sizinle iletişim kurulması amaçlarıyla işlemekteyiz.\n\n" +
        "Verileriniz; yasal zorunluluk hâlleri, yetkili kamu kurumları ve hizmetin gerektirdiği ölçüde hizmet aldığımız taraflar (ör. laboratuvar, yazılım ve ileti hizmeti sağlayıcıları) dışında üçüncü kişilerle paylaşılmaz.\n\n" +
        "KVKK'nın 11. maddesi uyarınca; verilerinizin işlenip işlenmediğini öğrenme, düzeltilmesini ya da silinmesini isteme ve işlenmesine itiraz etme haklarına sahipsiniz. Başvurularınızı kliniğimize yazılı olarak iletebilirsiniz.\n\n" +
        "Açık rıza: Yukarıdaki aydınlatma metnini okudum, anladım. Kişisel verilerimin belirtilen amaçlarla işlenmesine açık rıza veriyorum.";

    static async Task<object> TextShapeAsync(AppDbContext db, ICurrentUser current)
    {
        // The descending order makes FirstOrDefault below the newest version.
        var versions = await db.ConsentTexts.OrderByDescending(t => t.Number).ToListAsync();
        var tenant = await db.Tenants.FirstAsync(t => t.Id == current.TenantId);
        var latest = versions.FirstOrDefault();
        var body = latest?.Body ?? DefaultText;
        return new
        {
            version = latest?.Number ?? 0,
            body,
            rendered = body.Replace("{klinik}", tenant.Name),
            @default = latest == null,
            updatedAtUtc = latest?.CreatedAtUtc,
            updatedBy = latest?.CreatedByName,
            methods = Methods,
            maxLength = MaxLength,
            defaultText = DefaultText,
            versions = versions.Select(v => new { version = v.Number, v.CreatedAtUtc, v.CreatedByName, length = v.Body.Length }),
        };
    }

    public static void MapConsents(this RouteGroupBuilder api)
    {
        // Aydınlatma metni — aktif olan ve tüm sürümleri.
        api.MapGet("/consent/text", async (AppDbContext db, ICurrentUser current) =>
            Results.Ok(await TextShapeAsync(db, current)));

        // Bir sürümün tam metni.
        api.MapGet("/consent/text/{version:int}", async (int version, AppDbContext db) =>
        {
            // The route constraint guarantees an integer, and an unknown number yields the Missing
            // result.
            var t = await db.ConsentTexts.FirstOrDefaultAsync(t => t.Number == version);
            return t == null ? AuthExtensions.Missing("Metin sürümü")
                : Results.Ok(new { t.Number, t.Body, t.CreatedAtUtc, t.CreatedByName });
        });

        // Metni kaydetmek ayarlar hakkı ister.
        api.MapPut("/consent/text", async (TextRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // CRLF becomes LF and the edges are trimmed, so the same text sent from different
            // clients compares equal in the duplicate check below. For example, "abc\r\n" and
            // "abc\n" both become "abc".
            var body = (req.Body ?? "").Replace("\r\n", "\n").Trim();
            // Valid lengths run from 50 to MaxLength inclusive, measured after normalisation.
            if (body.Length < 50) return AuthExtensions.Bad("Metin çok kısa; aydınlatma ve açık rıza metninin tamamını yazın.");
            if (body.Length > MaxLength) return AuthExtensions.Bad($"Metin en çok {MaxLength} karakter olabilir.");

            var latest = await db.ConsentTexts.OrderByDescending(t => t.Number).FirstOrDefaultAsync();
            // aynı metin tekrar gelirse yeni sürüm AÇMA — her "Kaydet" düzenleme olarak işlenmesin
            if (latest != null && latest.Body == body) return Results.Ok(await TextShapeAsync(db, current));

            // The first save gives 1, and a save after version 3 gives 4.
            var number = (latest?.Number ?? 0) + 1;
            db.ConsentTexts.Add(new ConsentText { Number = number, Body = body, CreatedByName = current.UserName });
            // Called before SaveChangesAsync, so anything it adds to the context is saved together
            // with the new version.
            db.Log("Güncelleme", "KVKK metni", "-", $"Sürüm {number} kaydedildi ({body.Length} karakter)");
            await db.SaveChangesAsync();
            // Returns the same shape as the GET endpoint, so the client can refresh from the
            // reply.
            return Results.Ok(await TextShapeAsync(db, current));
        }).Requires("settings.manage");

        // Müşterinin TÜM RIZA KAYITLARI.
        api.MapGet("/owners/{id:guid}/consents", async (Guid id, AppDbContext db) =>
        {
            var o = await db.Owners.FirstOrDefaultAsync(x => x.Id == id);
            if (o == null) return AuthExtensions.Missing("Sahip");
            // Records are listed newest first.
            var recs = await db.ConsentRecords.Where(r => r.OwnerId == id).OrderByDescending(r => r.AtUtc).ToListAsync();
            return Results.Ok(recs.Select(r => new
            {
                r.Id, r.Kind, r.Granted, atUtc = r.AtUtc, by = r.UserName, r.Method, version = r.TextVersion, r.Note,
            }));
        });

        // Rıza ve ileti izni değişiklikleri tarihli kayıt olarak eklenir.
        api.MapPost("/owners/{id:guid}/consents", async (Guid id, ConsentRequest req, AppDbContext db, ICurrentUser current) =>
        {
            var o = await db.Owners.FirstOrDefaultAsync(x => x.Id == id);
            if (o == null) return AuthExtensions.Missing("Sahip");

            // One timestamp is shared by the owner flag and both records written in this request.
            var now = DateTime.UtcNow;
            var changed = new List<string>();
            // A null Kvkk leaves KVKK consent untouched, while true or false always appends a
            // record.
            if (req.Kvkk is { } k)
            {
                // The flag is set before the method check, but an invalid method returns without
                // SaveChangesAsync, so this handler does not save the change.
                o.KvkkConsentAtUtc = k ? now : null;
                // Only a grant needs a method, and it must match a Methods entry exactly. A
                // withdrawal stores an empty method.
                if (k && (string.IsNullOrWhiteSpace(req.Method) || !Methods.Contains(req.Method)))
                    return AuthExtensions.Bad("Rıza alınırken yöntem seçilmeli.");
                // The record keeps the text version in force and who took it; a withdrawal has no method.
                db.ConsentRecords.Add(new ConsentRecord
                { TenantId = o.TenantId, OwnerId = o.Id, Kind = "KVKK açık rıza", UserName = current.UserName ?? "",
                  TextVersion = await db.ConsentTexts.MaxAsync(t => (int?)t.Number),
                  Granted = k, AtUtc = now, Method = k ? req.Method! : "", Note = req.Note });
                // Reported even when the owner's state did not change, unlike the messaging branch
                // below.
                changed.Add(k ? "KVKK açık rıza verdi" : "KVKK rızası kapatıldı");
            }

            if (req.Messaging is { } m)
            {
                // Reported only when the value differs, but a record is appended either way. The
                // method here is not validated and TextVersion is left unset.
                if (o.MessagingConsent != m) changed.Add(m ? "ticari ileti izni verdi" : "ticari ileti izni kapattı");
                o.MessagingConsent = m;
                db.ConsentRecords.Add(new ConsentRecord
                { TenantId = o.TenantId, OwnerId = o.Id, Kind = "Ticari ileti izni", UserName = current.UserName ?? "",
                  Granted = m, AtUtc = now, Method = req.Method ?? "", Note = req.Note });
            }

            // Owner flag updates and the new records are written in a single save.
            await db.SaveChangesAsync();
            return Results.Ok(new { changed });
        }).Requires("records.write");
    }

    /// <summary>
    /// Ignores query filters, so owners and records of every tenant are considered, and returns the
    /// number of records created.
    /// </summary>
    public static async Task<int> BackfillAsync(AppDbContext db)
    {
        var recorded = await db.ConsentRecords.IgnoreQueryFilters()
            .Select(r => new { r.OwnerId, r.Kind }).Distinct().ToListAsync();
        // Any existing record of a kind, even a withdrawal, suppresses the backfill of that kind
        // for that owner.
        var existing = recorded.Select(r => (r.OwnerId, r.Kind)).ToHashSet();
        var created = 0;

        // Owners with consents/messaging flags — backfill if no corresponding consent record exists.
        var owners = await db.Owners.IgnoreQueryFilters()
            .Where(o => o.KvkkConsentAtUtc != null || o.MessagingConsent)
            .ToListAsync();

        foreach (var o in owners)
        {
            // KVKK consent if KvkkConsentAtUtc has value
            if (o.KvkkConsentAtUtc is { } kAt && !existing.Contains((o.Id, "KVKK açık rıza")))
            {
                // Backfilled records are marked as granted with a fixed method text and carry no
                // user name or text version.
                db.ConsentRecords.Add(new ConsentRecord
                {
                    TenantId = o.TenantId,
                    OwnerId = o.Id,
                    Kind = "KVKK açık rıza",
                    Granted = true,
                    AtUtc = kAt,
                    Method = "Önceki kayıt",
                });
                created++;
            }

            // Messaging consent if MessagingConsent is true
            if (o.MessagingConsent && !existing.Contains((o.Id, "Ticari ileti izni")))
            {
                db.ConsentRecords.Add(new ConsentRecord
                {
                    TenantId = o.TenantId,
                    OwnerId = o.Id,
                    Kind = "Ticari ileti izni",
                    Granted = true,
                    AtUtc = o.KvkkConsentAtUtc ?? o.UpdatedAtUtc,
                    Method = "Önceki kayıt",
                });
                created++;
            }
        }

        // Reruns add nothing once records exist. An owner with both flags and no records gets 2 on
        // the first run and 0 after that.
        if (created > 0) await db.SaveChangesAsync();
        return created;
    }
}
