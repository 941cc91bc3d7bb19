/*
 * Receives laboratory results from outside the clinic and stores each one as an inbox item.
 * Results arrive either as JSON pushed by a connector that holds a key, or as CSV text uploaded by
 * a signed-in user. Both paths go through IngestAsync, which validates the values, drops repeats
 * of the same source and sample number, and tries to match a patient by chip/tag number or by name
 * and owner. A unique number match is filed at once through File as a LabResult; any other item
 * waits with a suggestion or a note until staff assign or reject it. Connector keys are kept only
 * as SHA-256 hashes.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Api.Endpoints;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using static WELVOLIA.Api.AuthExtensions;
using static WELVOLIA.Api.Endpoints.LabEndpoints;

namespace WELVOLIA.Api.Endpoints;

// ═════════════════════════════════════════════════════════════════════════
//  LABORATUVAR SONUÇ MERKEZİ – DIŞ SİSTEM ALANI (edge)
//
//  1) DOSYA İÇE AKTARMA (POST /api/v1/lab/inbox/import)
//     Cihaz ya da lab yazılımının çıkardığı CSV metni yüklenir. Dosya
//     çözümlenir, gelen kutusuna yazılır, hasta eşleştirilir.
//
//  2) ANAHTARLA GÖNDERİM (POST /api/v1/ingest/lab)
//     Bağlantı anahtarı (X-Lab-Key) tenant'ı belirler; istek o tenant'ın
//     bağlamında işlenir.
// ═════════════════════════════════════════════════════════════════════════

public static class LabInboxEndpoints
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names; the same options both write
    /// and read ValuesJson, so the two must stay in step.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Panel değerleri Türkçe karşılaştırılır: not → NOT (Türkçe I kuralı).
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// The UTC clock shifted by Seed.Istanbul, cut to a date. It is the default sample date and the
    /// base of the future-date check.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);

    /// <summary>
    /// Maps each logical column to the header spellings it accepts. Headers are lowercased with
    /// tr-TR, trimmed and compared exactly, so "Numune No" becomes "numune no" and lands on
    /// "external". A header that is in no list is ignored.
    /// </summary>
    private static readonly (string Key, string[] Match)[] Columns =
    [
        ("external", ["numune no", "numune", "istek no", "accession", "order id", "requisition", "lab no"]),
        ("patient",  ["hasta", "hasta adı", "patient", "patient name", "hayvan"]),
        ("code",     ["çip", "çip no", "mikroçip", "küpe", "küpe no", "hasta no", "patient id", "microchip", "chip"]),
        ("owner",    ["sahip", "sahibi", "owner", "client", "müşteri"]),
        ("species",  ["tür", "species"]),
        ("panel",    ["panel", "profil", "profile", "test grubu"]),
        ("date",     ["tarih", "numune tarihi", "date", "collection date", "result date"]),
        ("test",     ["test", "test adı", "parametre", "analit", "analyte", "assay", "test name"]),
        ("result",   ["sonuç", "değer", "result", "value"]),
        ("unit",     ["birim", "unit", "units"]),
        ("low",      ["alt", "ref alt", "referans alt", "low", "ref low", "min"]),
        ("high",     ["üst", "ref üst", "referans üst", "high", "ref high", "max"]),
    ];

    /// Anahtarla ya da dosyadan gelen bir sonucun gövdesi.
    public sealed record IngestRequest(
        string? Source, string? ExternalId,
        string? PatientName, string? PatientCode, string? OwnerName, string? Species,
        string? Panel, DateOnly? TakenOn, string? Notes,
        LabEndpoints.ValueDto[]? Values);

    public sealed record AssignRequest(Guid AnimalId);

    public sealed record RejectRequest(string? Reason);

    /// <summary>
    /// Content is the file's text as read by the browser; FileName only ends up in the item's
    /// notes.
    /// </summary>
    public sealed record ImportRequest(string? FileName, string? Content, string? Source);

    public sealed record ConnectorRequest(string? Name);

    /// İçe alma sonucu: kayıt, tekrar mı, varsa sorun.
    private sealed record Outcome(LabInboxItem Item, bool Duplicate, string? Problem);

    // ─────  ENDPOINT HARİTASI  ─────

    public static void MapLabInbox(this RouteGroupBuilder api, RouteGroupBuilder open)
    {
        // ── Anahtarla gönderim ──
        // Anahtar tenant'ı belirler; sonrası o tenant'ın verisiyle çalışır.
        open.MapPost("/ingest/lab", async (HttpContext http, IngestRequest req,
                                           AppDbContext db, CurrentUser current) =>
        {
            // Anahtar başlıkta gelir (X-Lab-Key).
            var key = (http.Request.Headers["X-Lab-Key"].ToString() ?? "").Trim();
            // Keys shorter than 20 characters are refused before any lookup; generated keys are 52
            // characters long.
            if (key.Length < 20)
            {
                return Results.Json(new { hata = "Bağlantı anahtarı gerekli (X-Lab-Key)." }, statusCode: 401);
            }

            // Only hashes are stored, so the incoming key is hashed and compared by hash.
            var hash = Hash(key);

            // Anahtar tüm tenant'larda aranır; arşivlenmiş anahtar geçersizdir.
            var connector = await db.LabIngestKeys.IgnoreQueryFilters().FirstOrDefaultAsync(k => k.KeyHash == hash && !k.IsArchived);
            // Unknown and archived keys get the same 401.
            if (connector is null)
            {
                return Results.Json(new { hata = "Bağlantı anahtarı geçersiz." }, statusCode: 401);
            }

            // Puts the request into the connector's tenant before IngestAsync runs its lookups and
            // inserts.
            current.Override = connector.TenantId;

            // The connector name becomes the source whenever the request body gives none.
            var outcome = await IngestAsync(db, req, connector.Name);

            // A validation problem returns before SaveChangesAsync, so nothing is stored and the
            // key's last-use time stays unchanged.
            if (outcome.Problem is { } problem) return Bad(problem);

            // A single save persists the new item, any LabResult from an automatic match and this
            // timestamp; a duplicate adds nothing but still updates the time.
            connector.LastUsedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();

            var item = outcome.Item;
            // For a duplicate this reports the existing item's current status, which may already
            // be filed.
            return Results.Ok(new
            {
                id = item.Id,
                durum = item.Status,
                tekrar = outcome.Duplicate,
                elle_islendi = item.Status == "Dosyaya işlendi",
                eslesme = item.MatchNote,
            });
        });

        // Oturumla dosya içe aktarma: UI dosyayı tarayıcıda okuyup METNİ yollar.
        api.MapPost("/lab/inbox/import", async (ImportRequest req, AppDbContext db) =>
        {
            // Dropping a leading byte-order mark lets the first header match its spelling in
            // Columns.
            var text = (req.Content ?? "").TrimStart('\uFEFF');
            // Only an empty upload stops here; the size check below counts characters after the
            // mark is removed, not bytes.
            if (text.Length == 0) return Bad("Dosya boş.");

            // Dosya boyutuna sınır.
            if (text.Length > 2_000_000)
                return Bad("Dosya çok büyük (en çok 2 MB).");

            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
            if (lines.Count < 2) return Bad("Dosyada başlık satırı ve en az bir sonuç satırı olmalı.");

            // Sütunlar Excel'in Avrupa kurulumunda noktalı virgülle, ABD'de virgülle ayrılır.
            var sep = new[] { ';', '\t', ',' }.OrderByDescending(c => lines[0].Count(x => x == c)).First();
            // Header cells use the same lowercasing and trimming as the Columns spellings.
            var head = SplitLine(lines[0], sep).Select(h => h.ToLower(Tr).Trim()).ToList();
            // Each key maps to the first matching column index, or -1 when no header matches.
            var at = Columns.ToDictionary(c => c.Key, c => head.FindIndex(h => c.Match.Contains(h)));

            // Test and result columns are required; patient identity can come from either the name
            // or the chip column.
            if (at["test"] < 0 || at["result"] < 0)
                return Bad("Dosyada “Test” ve “Sonuç” sütunları bulunmalı.");
            if (at["patient"] < 0 && at["code"] < 0)
                return Bad("Dosyada “Hasta” ya da “Çip” sütunu bulunmalı.");
            // 5001 lines means the header plus 5,000 result rows.
            if (lines.Count > 5001)
                return Bad("Bir dosyada en çok 5.000 satır olabilir.");

            // Önce satırlar okunup numuneye göre gruplanır; eşleştirme sonra yapılır.
            var errors = new List<string>();
            // Groups keep the order in which they first appear; each group becomes one inbox item.
            var groups = new List<(string Key, IngestRequest Head, List<LabEndpoints.ValueDto> Values)>();   // sıra korunarak

            // Starts at 1 to skip the header line.
            for (var i = 1; i < lines.Count; i++)
            {
                var cells = SplitLine(lines[i], sep);
                // Returns "" when the column is absent or the row is shorter than that index.
                string Get(string key) => at[key] < 0 || at[key] >= cells.Count ? "" : cells[at[key]];

                var test = Get("test");
                var result = Get("result");
                // Bad rows are logged and skipped; the rest of the file continues.
                if (test.Length == 0 || result.Length == 0) { errors.Add($"Satır {i + 1}: test adı ya da sonuç boş."); continue; }
                if (Get("patient").Length == 0 && Get("code").Length == 0) { errors.Add($"Satır {i + 1}: hasta adı ya da numarası yok."); continue; }

                // An empty date falls back to Today, but a date that is present and unreadable is
                // an error.
                var taken = Get("date").Length > 0 ? Date(Get("date")) : Today;
                if (taken is null) { errors.Add($"Satır {i + 1}: tarih okunamadı ({Get("date")})."); continue; }

                // Aynı numune: numune no varsa o; yoksa hasta + çip + panel + tarih.
                var key = Get("external").Length > 0
                    ? "x:" + Get("external")
                    : $"p:{Get("patient")}|{Get("code")}|{Get("panel")}|{taken}";

                // A parseable result goes into Value with no text; otherwise the raw cell is kept
                // as text. "2,9" gives 2.9, while "Negatif" gives null and the text "Negatif".
                var value = new LabEndpoints.ValueDto(test,
                    Get("unit"),
                    Number(result),
                    Number(result) is null ? result : null,
                    Number(Get("low")),
                    Number(Get("high")));

                // The first row of a group supplies the patient, panel and date; later rows only
                // add values, so different patient cells on those rows are not read.
                var idx = groups.FindIndex(g => g.Key == key);
                if (idx < 0)
                    groups.Add((key, new IngestRequest(req.Source, Get("external"),
                        Get("patient"), Get("code"), Get("owner"), Get("species"), Get("panel"),
                        taken, string.IsNullOrWhiteSpace(req.FileName) ? null : "Dosya: " + Clip(req.FileName!, 120), null),
                        [value]));
                else groups[idx].Values.Add(value);
            }

            // Hastalar eşleştirme için tek sefer çekilir.
            var animals = await db.Animals.Include(a => a.Owner).ToListAsync();

            // filed counts items matched automatically; created minus filed are still waiting in
            // the inbox.
            var created = 0; var filed = 0; var duplicates = 0;
            foreach (var g in groups)
            {
                // The grouped values are copied into the request, and the animal list loaded once
                // is passed so each group does not query it again.
                var outcome = await IngestAsync(
                    db,
                    g.Head with { Values = [.. g.Values] },
                    "Dosya",
                    animals);   // aynı dosyada bir kez yüklendi — her grup paylaşıyor
                // A rejected group is reported by patient name and panel, and the remaining groups
                // go on.
                if (outcome.Problem is { } problem) { errors.Add($"{g.Head.PatientName} {g.Head.Panel}: {problem}"); continue; }

                // A duplicate adds nothing to the context, so no save is needed.
                if (outcome.Duplicate) { duplicates++; continue; }

                created++;
                if (outcome.Item.Status == "Dosyaya işlendi") filed++;
                // Saving after each group writes that group's item and any LabResult together.
                await db.SaveChangesAsync();   // her grup ayrı kaydedilir: biri takılırsa diğerleri geri alınmaz
            }

            // Kendiliğinden dosyaya işlenmeyen sonuçlar gelen kutusunda onay bekler.
            return Results.Ok(new
            {
                created,
                filed,
                waiting = created - filed,
                duplicates,
                errors = errors.Take(30),
                errorCount = errors.Count,
            });
        }).Requires("clinical.write");

        // Dosya biçimi için örnek şablon.
        api.MapGet("/lab/inbox/template.csv", () => Results.File(
            Encoding.UTF8.GetPreamble()
                .Concat(Encoding.UTF8.GetBytes(
                    "Numune No;Hasta;Çip;Sahip;Tür;Panel;Tarih;Test;Sonuç;Birim;Alt;Üst\r\n" +
                    "LAB-0001;Pamuk;990000123456789;Ayşe Yılmaz;Kedi;Biyokimya;27.11.2026;Kreatinin;2,9;mg/dL;0,8;2,4\r\n" +
                    "LAB-0001;Pamuk;990000123456789;Ayşe Yılmaz;Kedi;Biyokimya;27.11.2026;Üre (BUN);48;mg/dL;15;35\r\n")).ToArray(),
            "text/csv", "welvolia-laboratuvar-sablonu.csv"));

        // ── Bağlantı yönetimi (her tenant kendi anahtarlarını üretir) ──

        api.MapGet("/lab/connectors", async (AppDbContext db) => Results.Ok(
            (await db.LabIngestKeys.OrderBy(k => k.CreatedAtUtc).ToListAsync())
            .Select(k => new { k.Id, k.Name, k.Prefix, k.LastUsedAtUtc, k.CreatedAtUtc }))).Requires("settings.manage");

        // Anahtar YALNIZ BİR KEZ gösterilir.
        api.MapPost("/lab/connectors", async (ConnectorRequest req, AppDbContext db) =>
        {
            // Names are trimmed before the length and uniqueness checks.
            var name = (req.Name ?? "").Trim();
            if (name.Length == 0) return Bad("Bağlantıya bir ad verin (ör. IDEXX, Hemogram cihazı).");
            if (name.Length > 40) return Bad("Ad en çok 40 karakter olabilir.");

            // Uniqueness and the limit of 20 are checked by separate queries before the insert.
            if (await db.LabIngestKeys.AnyAsync(k => k.Name == name)) return Conflict("Bu adla bir bağlantı zaten var.");

            // En çok 20 bağlantı.
            if (await db.LabIngestKeys.CountAsync() >= 20) return Bad("En çok 20 bağlantı tanımlanabilir.");

            // 24 random bytes become 48 lowercase hex characters after "nsl_", 52 characters in
            // all.
            var key = "nsl_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            // Prefix is "nsl_" plus the first six hex characters; it identifies the key in lists
            // without revealing it.
            var connector = new LabIngestKey { Name = name, KeyHash = Hash(key), Prefix = key[..10] };
            db.LabIngestKeys.Add(connector);

            db.Log("Ekleme", "Laboratuvar bağlantısı", connector.Id, name);
            await db.SaveChangesAsync();

            // The only response that carries the plain key; afterwards only the hash and prefix
            // exist.
            return Results.Created($"/api/v1/lab/connectors/{connector.Id}", new { connector.Id, connector.Name, connector.Prefix, key });
        }).Requires("settings.manage");

        api.MapDelete("/lab/connectors/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            // An archived connector can be archived again here, since this lookup does not filter
            // on IsArchived.
            var connector = await db.LabIngestKeys.FirstOrDefaultAsync(k => k.Id == id);
            if (connector is null) return Missing("Bağlantı");

            connector.IsArchived = true;   // silinmez: bu anahtarla işlenmiş sonuçların izi kalır, anahtar artık geçersiz

            db.Log("Silme", "Laboratuvar bağlantısı", id, connector.Name + " kaldırıldı; anahtarı artık geçersiz");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("settings.manage");

        // ── Görevli eylemleri (oturum jetonu ile) ──

        api.MapGet("/lab/inbox", async (AppDbContext db, string? status) =>
        {
            // Geçersiz durum gelirse bekleyenler gösterilir.
            var wanted = LabInboxStatus.All.Contains(status) ? status : "Bekliyor";

            // Durum başına sayılar tek sorguda.
            var counts = await db.LabInboxItems
                .GroupBy(i => i.Status)
                .Select(g => new { Key = g.Key, N = g.Count() })
                .ToListAsync();

            // At most the 150 newest items of the chosen status are listed; the counts still cover
            // every item.
            var recent = await db.LabInboxItems.Where(i => i.Status == wanted)
                .OrderByDescending(i => i.CreatedAtUtc).Take(150).ToListAsync();

            // Eşleşen ve önerilen hastalar tek sorguda çekilir.
            var animalIds = recent
                .SelectMany(i => new[] { i.AnimalId, i.SuggestedAnimalId })
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .Distinct()
                .ToList();

            // Loads assigned and suggested animals with their owners in one query so Shape can
            // build their cards.
            var animals = await db.Animals
                .Include(a => a.Owner)
                .Where(a => animalIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id);

            return Results.Ok(new
            {
                status = wanted,
                counts = new
                {
                    pending = counts.FirstOrDefault(c => c.Key == "Bekliyor")?.N ?? 0,
                    filed = counts.FirstOrDefault(c => c.Key == "Dosyaya işlendi")?.N ?? 0,
                    rejected = counts.FirstOrDefault(c => c.Key == "Reddedildi")?.N ?? 0,
                },
                items = recent.Select(i => Shape(i, animals)),
            });
        });

        // Onaylamak yazar (LabResult + Lab kartı durumu) → clinical.write.
        api.MapPost("/lab/inbox/{id:guid}/assign", async (Guid id, AssignRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // Assigning files the result to whichever animal the user picks, whether or not it is
            // the suggestion.
            var item = await db.LabInboxItems.FirstOrDefaultAsync(i => i.Id == id);
            if (item is null) return Missing("Sonuç");

            // Çift tıklama sonucu yeniden işlemesin — ilki geçerli.
            if (item.Status != "Bekliyor") return Conflict("Bu sonuç zaten ele alınmış.");

            // Loaded without Owner; File and the response only need the animal's own fields.
            var animal = await db.Animals.FirstOrDefaultAsync(a => a.Id == req.AnimalId);
            if (animal is null) return Missing("Hasta");

            // File marks the item as filed, with the user's name as the person who entered it.
            var result = File(db, item, animal, current.UserName);
            await db.SaveChangesAsync();

            return Results.Ok(new { id = item.Id, labSonucuId = result.Id, animalId = animal.Id, animal = animal.Name });
        }).Requires("clinical.write");

        // Reddetmek de bir ele alma kaydı bırakır (bkz. LabInboxItem — silinmez).
        api.MapPost("/lab/inbox/{id:guid}/reject", async (Guid id, RejectRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // Rejecting is allowed only from the waiting state and keeps the item.
            var item = await db.LabInboxItems.FirstOrDefaultAsync(i => i.Id == id);
            if (item is null) return Missing("Sonuç");

            // Çift tıklama sonucu yeniden işlemesin — ilki geçerli.
            if (item.Status != "Bekliyor") return Conflict("Bu sonuç zaten ele alınmış.");

            // The reason is required, at most 200 characters, and replaces the match note.
            var why = (req.Reason ?? "").Trim();
            if (why.Length == 0) return Bad("Sonucun neden reddedildiğini yazın.");
            if (why.Length > 200) return Bad("Neden en çok 200 karakter olabilir.");

            item.Status = "Reddedildi";
            item.MatchNote = why;
            item.HandledBy = current.UserName;
            item.HandledAtUtc = DateTime.UtcNow;

            db.Log("Reddetme", "Laboratuvar gelen kutusu", item.Id, $"{item.PatientName} · {item.Panel}: {why}");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("clinical.write");
    }

    // ─────  ORTAK TEMEL  ─────

    private static string Hash(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    /// <summary>
    /// Treats null as empty, trims, then cuts to max characters; it never returns null.
    /// </summary>
    private static string Clip(string? text, int max)
    {
        var trimmed = (text ?? "").Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    /// Çip / küpe karşılaştırması için yalnız harf ve rakam, büyük harfle.
    private static string Digits(string? text) =>
        new((text ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// A JSON null gives an empty list instead of null.
    /// </summary>
    private static List<LabEndpoints.ValueDto> Values(LabInboxItem item) =>
        JsonSerializer.Deserialize<List<LabEndpoints.ValueDto>>(item.ValuesJson, Json) ?? [];

    /// Gelen bir sonucu gelen kutusuna yazar ve eşleştirir. API ve
    /// dosya içe aktarma AYNI yolu kullanır — tek doğruluk noktası.
    private static async Task<Outcome> IngestAsync(
        AppDbContext db, IngestRequest req, string defaultSource,
        List<Animal>? animals = null)
    {
        // Source is at most 40 characters; when empty, the caller's default is used.
        var source = Clip(req.Source, 40);
        if (source is null || source.Length == 0) source = defaultSource;

        var external = Clip(req.ExternalId, 80);
        // Keeps only values that have a name and either a number or a non-blank text.
        var rows = (req.Values ?? [])
            .Where(v => !string.IsNullOrWhiteSpace(v.Name) && (v.Value is not null || !string.IsNullOrWhiteSpace(v.Text)))
            .ToList();

        // Failures carry a null Item; every caller checks Problem before reading Item.
        if (rows.Count == 0) return new(null!, false, "Sonuçta en az bir değer olmalı.");
        if (rows.Count > 60) return new(null!, false, "Bir sonuçta en çok 60 değer olabilir.");
        if (rows.Any(v => v.Name.Trim().Length > 80 || (v.Unit?.Length ?? 0) > 30 || (v.Text?.Length ?? 0) > 200))
            return new(null!, false, "Test adı, birim ya da metin sonucu çok uzun.");

        // Eşleştirmenin anlamlı olması için en az bir tanıtıcı şart: hastanın
        // kendi adı ya da çip / küpe numarası (yalnız test/değer = hasta bilgisi yok).
        if (string.IsNullOrWhiteSpace(req.PatientName) && string.IsNullOrWhiteSpace(req.PatientCode))
            return new(null!, false, "Hasta adı ya da numarası (çip / küpe) gerekli.");

        // Accepts dates up to one day after Today; a missing date means today.
        var taken = req.TakenOn ?? Today;
        if (taken > Today.AddDays(1)) return new(null!, false, "Numune tarihi gelecekte olamaz.");

        // Aynı kaynak + numune no yeniden gelirse ilk kayıt döner, çift kayıt olmaz.
        if (external.Length > 0)
        {
            // Repeats are found by source plus sample number, so the same number from a different
            // source creates a new item. The existing item is returned whatever its status.
            var existing = await db.LabInboxItems.FirstOrDefaultAsync(i => i.Source == source && i.ExternalId == external);
            if (existing is not null) return new(existing, true, null);
        }

        // Text fields are clipped here; an empty panel becomes "Laboratuvar" and empty notes
        // become null.
        var item = new LabInboxItem
        {
            Source = source,
            ExternalId = external,
            PatientName = Clip(req.PatientName, 80),
            PatientCode = Clip(req.PatientCode, 40),
            OwnerName = Clip(req.OwnerName, 120),
            Species = Clip(req.Species, 30),
            Panel = Clip(req.Panel, 60) is { Length: > 0 } p ? p : "Laboratuvar",
            TakenOn = taken,
            Notes = Clip(req.Notes, 500) is { Length: > 0 } n ? n : null,
            ValuesJson = JsonSerializer.Serialize(rows.Select(v => new LabEndpoints.ValueDto(
                v.Name.Trim(), v.Unit?.Trim(), v.Value, string.IsNullOrWhiteSpace(v.Text) ? null : v.Text.Trim(),
                v.RefLow, v.RefHigh)), Json),
        };

        // Loaded only when the caller gave no list; the import route passes one shared list.
        animals ??= await db.Animals.Include(a => a.Owner).ToListAsync();

        // 1) Çip / küpe numarasıyla tek aday varsa sonuç kendiliğinden dosyaya işlenir.
        var code = Digits(item.PatientCode);
        // Both sides keep only upper-cased letters and digits, so "990 000-123" and "990000123"
        // match; codes under four characters are not used.
        var byCode = code.Length >= 4 ? animals.Where(a => Digits(a.IdentifierNo) == code).ToList() : [];

        // Exactly one code match files the result at once, with the source marked as automatic.
        if (byCode.Count == 1)
        {
            File(db, item, byCode[0], source + " (kendiliğinden)");
            item.MatchNote = byCode[0].IdentifierType + " numarası eşleşti.";
        }
        else
        {
            // 2) Aynı ad (+ varsa sahip) tek adaysa öneri olarak bırakılır; operatör onaylar.
            var name = item.PatientName.ToLower(Tr);
            // The owner is compared as a substring in either direction, so "ayşe" matches "Ayşe
            // Yılmaz". When an animal has no owner, "\0" is used so that the reverse check fails.
            var owner = item.OwnerName.ToLower(Tr);
            var named = name.Length == 0 ? [] : animals.Where(a =>
                a.Name.ToLower(Tr) == name
                && (owner.Length == 0 || (a.Owner?.FullName.ToLower(Tr).Contains(owner) ?? false) || owner.Contains(a.Owner?.FullName.ToLower(Tr) ?? "\0"))).ToList();

            // A unique name match is only a suggestion; nothing is filed until a user assigns it.
            if (named.Count == 1)
            {
                item.SuggestedAnimalId = named[0].Id;
                item.MatchNote = owner.Length > 0 ? "Hasta ve sahip adı tutuyor; onaylayın." : "Yalnızca hasta adı tutuyor; onaylayın.";
            }
            else
            {
                // Notes are checked in order: several animals with the code, several with the
                // name, a code with no owner, then no name match.
                item.MatchNote = byCode.Count > 1 ? "Bu numarayla birden çok hasta var."
                               : named.Count > 1 ? $"Bu adla {named.Count} hasta var; doğru olanı seçin."
                               : code.Length > 0 ? "Bu numarayla kayıtlı hasta yok."
                               : "Bu adla kayıtlı hasta bulunamadı.";
            }
        }

        // The item is only added to the context here; the caller's SaveChangesAsync writes it.
        db.LabInboxItems.Add(item);
        return new(item, false, null);
    }

    /// Bir sonucu hasta dosyasına işler — ELLE ONAYDA VE OTOMATİK EŞLEŞMEDE AYNISIDIR
    /// (aksi hâlde eşleştirilen sonuçta Lab kartı durumu hiç güncellenmezdi).
    private static LabResult File(AppDbContext db, LabInboxItem item, Animal animal, string by)
    {
        // Notes join the source, the sample number in brackets when present, and the item's notes
        // with " · ", skipping any that are blank.
        var result = new LabResult
        {
            AnimalId = animal.Id,
            Panel = item.Panel,
            TakenOn = item.TakenOn,
            Notes = string.Join(" · ", new[] { "Kaynak: " + item.Source + (item.ExternalId.Length > 0 ? " (" + item.ExternalId + ")" : ""), item.Notes }.Where(x => !string.IsNullOrWhiteSpace(x))),
            EnteredByName = by,
            Values = Values(item).Select((v, i) => new LabValue
            {
                Name = v.Name.Trim(), Unit = v.Unit?.Trim() ?? "", Value = v.Value,
                Text = string.IsNullOrWhiteSpace(v.Text) ? null : v.Text.Trim(),
                RefLow = v.RefLow, RefHigh = v.RefHigh, Order = i,
            }).ToList(),
        };

        // Added before the item points at it, so the item's LabResultId and the result are saved
        // together.
        db.LabResults.Add(result);

        // "Lab bekliyor" sonsuza dek açık kalırsa bilgi olmaktan çıkar, gürültü olur.
        if (animal.Status == "Lab bekliyor") animal.Status = "Sağlıklı";

        // Sets the fields that the waiting-state checks and the filed counts read.
        item.Status = "Dosyaya işlendi";
        item.AnimalId = animal.Id;
        item.LabResultId = result.Id;
        item.HandledBy = by;
        item.HandledAtUtc = DateTime.UtcNow;

        // The log entry records the animal, panel, number of values and source.
        db.Log("Ekleme", "Laboratuvar", result.Id, $"{animal.Name}: {item.Panel} · {result.Values.Count} değer · {item.Source}");
        return result;
    }

    // Eşleşen ve önerilen hasta, kartıyla birlikte gösterilir.
    private static object Shape(LabInboxItem i, Dictionary<Guid, Animal> animals)
    {
        // Returns null when there is no id or the animal is not in the loaded dictionary.
        static object? CardOf(Guid? id, Dictionary<Guid, Animal> all) =>
            id is not null && all.TryGetValue(id.Value, out var a)
                ? new { a.Id, a.Name, a.Species, owner = a.Owner?.FullName, cip = a.IdentifierNo } : null;

        // Values are read once and used both for the abnormal count and for the list.
        var values = Values(i);

        // The suggestion is shown only while the item is waiting; handled items show only the
        // animal they were filed to.
        return new
        {
            i.Id, i.Source, i.ExternalId,
            patientName = i.PatientName, patientCode = i.PatientCode, ownerName = i.OwnerName,
            species = i.Species, panel = i.Panel, i.TakenOn, i.Notes,
            status = i.Status, i.MatchNote, i.HandledBy, i.HandledAtUtc,
            createdAtUtc = i.CreatedAtUtc,
            i.LabResultId, animal = CardOf(i.AnimalId, animals),
            suggestion = i.Status == "Bekliyor" ? CardOf(i.SuggestedAnimalId, animals) : null,
            // Referans aralığı dışındaki ölçülmüş değerlerin sayısı.
            abnormal = values.Count(v => v.Value is { } n && ((v.RefLow is { } lo && n < lo) || (v.RefHigh is { } hi && n > hi))),
            values = values.Select(v => new
            {
                name = v.Name,
                unit = v.Unit,
                value = v.Value,
                text = v.Text,
                refLow = v.RefLow,
                refHigh = v.RefHigh,
                flag = v.Value is not { } n ? ""
                    : v.RefLow is { } lo && n < lo ? "Düşük"
                    : v.RefHigh is { } hi && n > hi ? "Yüksek"
                    : v.RefLow is null && v.RefHigh is null ? "" : "Normal",
            }),
        };
    }

    /// Tırnaklı hücreleri ("" kaçışıyla) destekleyen CSV satır bölücü.
    internal static List<string> SplitLine(string line, char sep)
    {
        // Quote characters switch quoted mode, and inside quotes a separator is kept as text.
        // a;"b;c";"x""y" gives a, b;c and x"y.
        var cells = new List<string>();
        var current = new StringBuilder();
        var quoted = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                // A doubled quote inside quotes adds one literal quote and skips the second
                // character.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else current.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == sep) { cells.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(c);
        }

        // The last cell is always added, so an empty line gives one empty cell and a trailing
        // separator gives an empty last cell.
        cells.Add(current.ToString().Trim());
        return cells;
    }

    /// Ondalık ayraç virgül ya da nokta olabilir: "2,9" = 2.9. Harf içeren değer sayı değildir.
    private static decimal? Number(string text)
    {
        // Spaces are removed first, so "1 250" gives 1250; anything with a letter, such as "<5
        // mg", is not a number.
        var t = text.Trim().Replace(" ", "");
        if (t.Length == 0 || t.Any(char.IsLetter)) return null;

        // Every comma becomes a dot, so "2,9" parses as 2.9, while "1.234,5" becomes "1.234.5" and
        // returns null.
        return decimal.TryParse(t.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// "5.09.2026", "5/09/2026", "2026-09-05", "5.9.2026 13:45" — saat yok sayılır.
    private static DateOnly? Date(string text)
    {
        // Only the text before the first space is read; "5.9.2026 13:45" gives 5 September 2026
        // through the d.M.yyyy format.
        var cell = text.Trim().Split(' ')[0];

        return DateOnly.TryParseExact(cell, ["dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }
}
