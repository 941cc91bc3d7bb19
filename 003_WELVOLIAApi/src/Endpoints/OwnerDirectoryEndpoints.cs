/*
 * Maps three owner endpoints: a directory listing, a tag editor and a bulk recall sender. All of
 * them store an owner's groups in one '|'-joined string, and TagsOf and Fold read and compare
 * those groups. The listing and the recall sender apply the same ordered skip rules to decide
 * whether an owner can be recalled: no active patients, a visit within RecallMinDays, no
 * normalizable phone, no consent, and a recall within RecallCooldownDays. The listing only reports
 * the skip reason, while the recall sender acts on it by skipping that owner.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Api;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

public static class OwnerDirectoryEndpoints
{
    /// <summary>
    /// Checked in the tag endpoint after deduplication, so a request naming six spellings of five
    /// distinct groups still passes.
    /// </summary>
    public const int MaxTags = 5;                    // sahip başına en çok 5 grup
    public const int MaxTagLength = 24;
    /// <summary>
    /// Counted on distinct owner ids, so duplicate ids in a request do not push it over the limit.
    /// </summary>
    public const int MaxRecall = 200;                // tek seferde çağrılabilecek üst sınır
    public const int RecallCooldownDays = 30;        // aynı sahip aynı pencerede iki kez sayılmaz
    public const int RecallMinDays = 90;             // 3 aydan kısa süre → atlanır

    /// Türkçe İ/I/ı farkını yok sayan karşılaştırma anahtarı.
    private static string Fold(string text) =>
        text.Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i').ToLowerInvariant();

    /// <summary>
    /// A null or empty Tags column yields an empty array, and empty segments such as those in
    /// "a||b" are dropped.
    /// </summary>
    public static string[] TagsOf(Owner o) =>
        (o.Tags ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);

    // ---------- Uç noktalar ----------

    public static void MapOwnerDirectory(this RouteGroupBuilder api)
    {
        // Loads every owner and filters in memory, so counts and stats describe the whole clinic
        // while rows reflect q, group and inactiveMonths.
        api.MapGet("/owners/directory", async (AppDbContext db, ICurrentUser current, string? q, string? group, int? inactiveMonths) =>
        {
            var owners = await db.Owners.Include(o => o.Animals).OrderBy(o => o.FullName).ToListAsync();
            var now = DateTime.UtcNow;

            // finance.view yoksa bakiye sorgusu çalışmasın.
            bool seeFinance = WELVOLIA.Domain.Entities.Permissions.Has(current.Role, "finance.view");
            // Balance is invoice totals minus their payments, per owner. For example, an invoice
            // of 500 with 200 paid plus an unpaid 100 gives 400. Without finance.view, invoices
            // are never queried and every row's balance is null.
            var balances = seeFinance
                ? (await db.Invoices.Include(i => i.Payments)
                    .Where(i => i.OwnerId != null).ToListAsync())
                    .GroupBy(i => i.OwnerId!.Value)
                    .ToDictionary(g => g.Key, g => g.Sum(i => i.Total - i.Payments.Sum(p => p.Amount)))
                : new Dictionary<Guid, decimal>();

            // Son geri çağırma tarihleri.
            var recalls = (await db.Messages
                .Where(m => m.Kind == "Geri çağırma" && m.OwnerId != null && m.Status != "Hata")
                .Select(m => new { m.OwnerId, m.CreatedAtUtc }).ToListAsync())
                .GroupBy(m => m.OwnerId!.Value)
                .ToDictionary(g => g.Key, g => g.Max(m => m.CreatedAtUtc));

            // Only non-archived animals count toward visits, patient counts, search and recall
            // eligibility.
            var rows = owners.Select(o =>
            {
                var animals = o.Animals.Where(a => !a.IsArchived).OrderBy(a => a.Name).ToList();
                // DefaultIfEmpty makes Max return null when no active animal has a visit date,
                // which marks the owner as never visited.
                var lastVisit = animals.Where(a => a.LastVisitUtc != null)
                    .Select(a => a.LastVisitUtc).DefaultIfEmpty().Max();

                // Uses the average month length. For example, 100 days gives 100 / 30.4375 = 3.28,
                // truncated to 3 months.
                int? monthsSince = lastVisit == null ? null
                    : (int)((now - lastVisit.Value).TotalDays / 30.4375);

                // When the owner has no recall message, recalledAt stays default(DateTime), which
                // the cooldown check and lastRecallUtc treat as "never recalled".
                recalls.TryGetValue(o.Id, out var recalledAt);
                // The checks run in order and the first match wins, so an owner with no patients
                // reports "Hastası yok" even if the phone is also invalid.
                string? skip = animals.Count == 0 ? "Hastası yok"
                    : lastVisit != null && (now - lastVisit.Value).TotalDays < RecallMinDays ? "Yakın zamanda geldi"
                    : Messaging.NormalizePhone(o.Phone) == null ? "Geçerli cep telefonu yok"
                    : !o.MessagingConsent ? "İleti izni yok"
                    : recalledAt != default && (now - recalledAt).TotalDays < RecallCooldownDays
                        ? $"Son {RecallCooldownDays} günde çağrıldı" : null;

                return new
                {
                    o.Id, o.FullName, o.Phone, o.Email,
                    tags = TagsOf(o),
                    animalCount = animals.Count,
                    animals = animals.Select(a => new { a.Id, a.Name, a.Species }),
                    lastVisitUtc = lastVisit, monthsSince = monthsSince,
                    balance = seeFinance ? balances.GetValueOrDefault(o.Id) : (decimal?)null,
                    messagingConsent = o.MessagingConsent,
                    lastRecallUtc = recalledAt == default ? (DateTime?)null : recalledAt,
                    recallable = skip == null, skipReason = skip,
                };
            }).ToList();

            // Etiket sayımı — seçilebilecek tüm etiketler, seçim ne olursa olsun.
            var counts = rows.SelectMany(o => (IEnumerable<string>)o.tags)
                .GroupBy(t => t).Select(g => new { name = g.Key, count = g.Count() })
                .OrderBy(g => g.name, StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), true)).ToList();

            // The lapsed counts include owners with patients but no visit date. For example, an
            // owner seen 7 months ago counts in lapsed3 and lapsed6, but not in lapsed12.
            var stats = new
            {
                total = rows.Count,
                lapsed3 = rows.Count(o => o.animalCount > 0 && (o.monthsSince == null || o.monthsSince >= 3)),
                lapsed6 = rows.Count(o => o.animalCount > 0 && (o.monthsSince == null || o.monthsSince >= 6)),
                lapsed12 = rows.Count(o => o.animalCount > 0 && (o.monthsSince == null || o.monthsSince >= 12)),
                neverVisited = rows.Count(o => o.animalCount > 0 && o.monthsSince == null),
                ungrouped = rows.Count(o => o.tags.Length == 0),
            };

            // Filters stack in order: search, then group ("-" selects owners with no groups), then
            // inactivity. Only the inactivity filter reorders the rows, oldest visit first with
            // never-visited owners at the top.
            var f = rows.AsEnumerable();

            // Arama — ad, telefon ve hasta adlarında.
            if (!string.IsNullOrWhiteSpace(q))
            {
                var needle = q.Trim().ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
                // Phone matching applies only when the query holds at least 3 digits. For example,
                // "0532 12" becomes "053212" and is compared against the phone's digits alone, so
                // spacing and punctuation in stored numbers do not matter.
                var digits = new string(needle.Where(char.IsDigit).ToArray());
                f = f.Where(o => o.FullName.ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR")).Contains(needle)
                    || (digits.Length >= 3
                        && new string(o.Phone.Where(char.IsDigit).ToArray()).Contains(digits))
                    || o.animals.Any(a => a.Name.ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR")).Contains(needle)));
            }

            // Grup / Listenin dışında.
            if (group == "-") f = f.Where(o => o.tags.Length == 0);
            else if (!string.IsNullOrWhiteSpace(group)) f = f.Where(o => o.tags.Contains(group.Trim()));

            // Hareketsiz: N ay gelmemiş + en az bir hasta kaydı.
            if (inactiveMonths is > 0)
                f = f.Where(o => o.animalCount > 0 && (o.monthsSince == null || o.monthsSince >= inactiveMonths))
                     .OrderBy(o => o.lastVisitUtc ?? DateTime.MinValue).ThenBy(o => o.FullName);

            // Returns at most 1000 rows, while counts and stats are computed before filtering and
            // capping.
            return Results.Ok(new { rows = f.Take(1000), counts, stats, MaxTags, MaxTagLength, RecallCooldownDays, RecallMinDays });
        });

        // Sahibe grup ata / çıkar.
        api.MapPut("/owners/{id:guid}/tags", async (Guid id, TagsRequest req, AppDbContext db) =>
        {
            // The owner is tracked, so changing Tags below is persisted by SaveChangesAsync.
            var owner = await db.Owners.FirstOrDefaultAsync(o => o.Id == id);
            if (owner == null) return AuthExtensions.Missing("Sahip");

            // Yazımdan bağımsız dedupe: aynı adın "Aşı" ve "AŞI" yazılışı iki
            // ayrı grup olmasın.
            var tags = (req.Tags ?? Array.Empty<string>())
                .Select(t => string.Join(' ', (t ?? "").Replace('|', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                .Where(t => t.Length > 0)
                .GroupBy(Fold).Select(g => g.First()).ToList();

            if (tags.Count > MaxTags) return AuthExtensions.Bad($"Bir sahip en çok {MaxTags} gruba eklenebilir.");
            if (tags.Any(t => t.Length > MaxTagLength)) return AuthExtensions.Bad($"Grup adı en çok {MaxTagLength} karakter olabilir.");

            // Var olan etiketlerle yazımdan bağımsız (Türkçe) eşleştir.
            var known = (await db.Owners.Where(o => o.Tags != null && o.Tags != "")
                .Select(o => o.Tags!).ToListAsync())
                .SelectMany(t => t.Split('|', StringSplitOptions.RemoveEmptyEntries)).Distinct().ToList();
            // Reuses an existing spelling when one folds to the same key. For example, "AŞI" and
            // "Aşı" both fold to "aşi", so a request for "AŞI" is stored as "Aşı" if that spelling
            // already exists on some owner.
            tags = tags.Select(t => known.FirstOrDefault(k => Fold(k) == Fold(t)) ?? t).ToList();

            // An empty list clears the column to null instead of storing an empty string.
            owner.Tags = tags.Count == 0 ? null : string.Join('|', tags);
            db.Log("Güncelleme", "Sahip", owner.Id, $"{owner.FullName}: gruplar {(tags.Count == 0 ? "kaldırıldı" : string.Join(", ", tags))}");
            await db.SaveChangesAsync();
            return Results.Ok(new { tags });
        }).Requires("records.write");

        // Seçilen sahiplere geri çağırma iletisi gönder.
        api.MapPost("/owners/recall", async (RecallRequest req, AppDbContext db,
            ICurrentUser current, MessageSenders senders, CancellationToken ct) =>
        {
            // Duplicate ids collapse before both limit checks. Ids that match no owner are not
            // loaded and appear in no result list, but they still count in requested.
            var ids = (req.OwnerIds ?? Array.Empty<Guid>()).Distinct().ToList();
            if (ids.Count == 0) return AuthExtensions.Bad("En az bir sahip seçin.");
            if (ids.Count > MaxRecall) return AuthExtensions.Bad($"Bir seferde en çok {MaxRecall} sahibe ileti gönderilebilir.");

            var owners = await db.Owners.Include(o => o.Animals).Where(o => ids.Contains(o.Id)).ToListAsync(ct);
            var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
            var clinic = await db.Tenants.FirstAsync(t => t.Id == current.TenantId, ct);

            var configured = settings.GetValueOrDefault("template.recall");
            // A missing or empty template.recall setting falls back to the built-in Turkish text.
            var template = !string.IsNullOrEmpty(configured) ? configured
                : "Sayın {sahip}, {hasta} bir süredir kontrole gelmedi. Sağlık kontrolü ve aşı takibi için randevu alabilirsiniz: {klinik} {telefon}";

            // Son pencerede çağrılanlar tekrar çağrılmaz.
            var since = DateTime.UtcNow.AddDays(-RecallCooldownDays);
            // Messages with status "Hata" are excluded, so a failed attempt does not block a retry
            // within the cooldown.
            var recentlyCalled = (await db.Messages
                .Where(m => m.Kind == "Geri çağırma" && m.OwnerId != null && m.Status != "Hata" && m.CreatedAtUtc >= since)
                .Select(m => m.OwnerId!.Value).ToListAsync(ct)).ToHashSet();

            var sender = await senders.ForAsync(db, ct);
            int sent = 0, attempted = 0, failed = 0;
            var notRecallable = new List<object>();

            try
            {
                // Owners are handled alphabetically, so if a send throws partway through, the
                // owners already processed are the ones saved.
                foreach (var o in owners.OrderBy(o => o.FullName))
                {
                    // Orders patients oldest visit first, with undated patients first via
                    // MinValue, so the names in the message and AnimalId point to the
                    // longest-unseen patient.
                    var patients = o.Animals.Where(a => !a.IsArchived).OrderBy(a => a.LastVisitUtc ?? DateTime.MinValue).ToList();
                    DateTime? last = patients.Where(a => a.LastVisitUtc != null).Select(a => a.LastVisitUtc).DefaultIfEmpty().Max();

                    // Listede "çağrılabilir" sayılanla aynı ölçü.
                    string? skip = patients.Count == 0 ? "Hastası yok"
                        : last != null && (DateTime.UtcNow - last.Value).TotalDays < RecallMinDays ? "Yakın zamanda geldi"
                        : Messaging.NormalizePhone(o.Phone) == null ? "Geçerli cep telefonu yok"
                        : !o.MessagingConsent ? "İleti izni yok"
                        : recentlyCalled.Contains(o.Id) ? $"Son {RecallCooldownDays} günde çağrıldı" : null;
                    if (skip != null)
                    {
                        notRecallable.Add(new { id = o.Id, fullName = o.FullName, reason = skip });
                        continue;
                    }

                    // For example, three patients render as "Rex, Max ve diğerleri", while two
                    // render as "Rex ve Max".
                    var animalNames = patients.Count switch { 0 => "", 1 => patients[0].Name, 2 => $"{patients[0].Name} ve {patients[1].Name}", _ => $"{patients[0].Name}, {patients[1].Name} ve diğerleri" };

                    var msg = new OutboundMessage
                    {
                        Kind = "Geri çağırma", OwnerId = o.Id, AnimalId = patients.FirstOrDefault()?.Id,
                        RecipientName = o.FullName, AnimalName = patients.FirstOrDefault()?.Name ?? "",
                        Phone = Messaging.NormalizePhone(o.Phone), CreatedByName = current.UserName,
                        Body = Messaging.Render(template, new Dictionary<string, string>
                        {
                            ["sahip"] = o.FullName, ["hasta"] = animalNames, ["klinik"] = clinic.Name, ["telefon"] = clinic.Phone,
                            ["tarih"] = "", ["saat"] = "", ["asi"] = "", ["tutar"] = "",
                        }),
                    };
                    // The message is added before dispatch, so it is saved with whatever status
                    // DispatchAsync leaves on it.
                    db.Messages.Add(msg);
                    await Messaging.DispatchAsync(msg, sender, ct);

                    // Only "Gönderildi" and "Deneme" are counted as non-failures, and any other
                    // status increments failed.
                    if (msg.Status == "Gönderildi") sent++;
                    else if (msg.Status == "Deneme") attempted++;
                    else failed++;
                }
            }
            finally
            {
                // Runs even when dispatch throws or ct is cancelled. CancellationToken.None lets
                // the save complete for an aborted request.
                db.Log("İleti", "Sahip", "-", $"Geri çağırma: {sent} gönderildi, {attempted} deneme, {failed} hata, {notRecallable.Count} atlandı");
                // Messages and the log entry are saved together in one call after the loop, even if it stops early.
                await db.SaveChangesAsync(CancellationToken.None);
            }

            // liveDispatch and dispatchTarget let the caller see whether the chosen sender
            // actually delivered messages.
            return Results.Ok(new
            {
                requested = ids.Count, sent, attempted, failed,
                notRecallable,
                liveDispatch = sender.Live, dispatchTarget = sender.Name,
            });
        }).Requires("messages.send");
    }

    /// <summary>
    /// A null Tags array is treated as an empty list, which removes all groups.
    /// </summary>
    public sealed record TagsRequest(string[]? Tags);
    public sealed record RecallRequest(Guid[]? OwnerIds);
}
