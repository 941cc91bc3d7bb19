/*
 * Serves lab results for one animal over HTTP: a catalog of analyte panels with species-specific
 * example reference ranges, a newest-first listing, creation and archiving. Flag compares one
 * value with its own stored bounds, and Shape builds the response from it, adding an out-of-range
 * count and sorting values by the Order index that creation assigns from input position. Creation
 * checks the panel name, sample date, value rows and that any linked examination or attachment
 * belongs to the same animal, then adds the result, updates the animal's status, writes a log
 * entry and saves them in one SaveChangesAsync call. Deletion sets IsArchived instead of removing
 * the row.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using static WELVOLIA.Api.AuthExtensions;

namespace WELVOLIA.Api.Endpoints;

public static class LabEndpoints
{
    /// <summary>Hesaplanan işaret.</summary>
    private static string Flag(LabValue v)
    {
        // A row without a numeric value, such as a text-only urine reading, gets an empty flag and
        // never counts as abnormal.
        if (v.Value is null) return "";
        var x = v.Value.Value;
        // Both bounds are inclusive: with bounds 5.5–19.5, the value 5.5 falls through to Normal,
        // while 20 returns Yüksek.
        if (v.RefLow is { } lo && x < lo) return "Düşük";
        if (v.RefHigh is { } hi && x > hi) return "Yüksek";
        // With no bounds at all there is nothing to compare, so the flag stays empty rather than
        // claiming Normal.
        return v.RefLow is null && v.RefHigh is null ? "" : "Normal";
    }

    /// <summary>
    /// AbnormalCount counts only Düşük and Yüksek flags, and sorting on Order returns values in the
    /// sequence they were entered.
    /// </summary>
    private static object Shape(LabResult r) => new
    {
        r.Id, r.AnimalId, r.ExaminationId, r.AttachmentId, r.Panel, r.TakenOn, r.Notes, r.EnteredByName, r.CreatedAtUtc,
        AbnormalCount = r.Values.Count(v => Flag(v) is "Düşük" or "Yüksek"),
        Values = r.Values.OrderBy(v => v.Order)
            .Select(v => new { v.Name, v.Unit, v.Value, v.Text, v.RefLow, v.RefHigh, Flag = Flag(v) })
    };

    public static void MapLab(this RouteGroupBuilder api)
    {
        // Analit kataloğu — birim ve referans aralığını otomatik doldurmak için.
        // örnek değerler; laboratuvara göre değişir
        api.MapGet("/lab/panels", (string? species) => Results.Ok(new
        {
            Note = "Referans aralıkları örnektir; laboratuvara ve cihaza göre değişir. Kliniğinizin çalıştığı laboratuvarın aralıklarıyla doğrulayın.",
            Panels = Panels.Select(p => new
            {
                p.Name,
                Analytes = p.Items.Select(a =>
                {
                    // Only the exact strings Kedi and Köpek select a range, so any other or
                    // missing species gives null Low and High for every analyte, as does an
                    // analyte with no range for that species.
                    var r = species == "Kedi" ? a.Cat : species == "Köpek" ? a.Dog : null;
                    return new { a.Name, a.Unit, Low = r?.Low, High = r?.High };
                })
            })
        }));

        api.MapGet("/animals/{animalId:guid}/lab-results", async (Guid animalId, AppDbContext db) =>
        {
            if (!await db.Animals.AnyAsync(a => a.Id == animalId)) return Missing("Hasta");
            // Values must be loaded here because Shape counts and lists them, and results are
            // sorted by sample date, with ties broken by creation time.
            var list = await db.LabResults.Include(r => r.Values).Where(r => r.AnimalId == animalId)
                .OrderByDescending(r => r.TakenOn).ThenByDescending(r => r.CreatedAtUtc).ToListAsync();
            return Results.Ok(list.Select(Shape));
        });

        // Bir analiz sonucu = panel + numune tarihi + değer satırları.
        api.MapPost("/animals/{animalId:guid}/lab-results", async (
            Guid animalId, ResultRequest req, AppDbContext db, ICurrentUser current) =>
        {
            var animal = await db.Animals.FirstOrDefaultAsync(a => a.Id == animalId);
            if (animal is null) return Missing("Hasta");

            var panel = (req.Panel ?? "").Trim();
            if (panel.Length == 0) return Bad("Panel adı gerekli.");
            if (panel.Length > 60) return Bad("Panel adı çok uzun.");

            // The future-date check and the default TakenOn both use this date, which is taken
            // from the UTC clock shifted by Seed.Istanbul rather than from the server's local
            // date.
            var today = DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);
            var takenOn = req.TakenOn ?? today;
            if (takenOn > today)
                return Bad("Numune tarihi gelecekte olamaz.");

            // Rows without a name, or with neither a number nor text, are dropped silently before
            // the count limits apply, so a request made only of blank rows fails with En az bir
            // değer girin.
            var rows = (req.Values ?? []).Where(v => !string.IsNullOrWhiteSpace(v.Name) && (v.Value is not null || !string.IsNullOrWhiteSpace(v.Text))).ToList();
            if (rows.Count == 0) return Bad("En az bir değer girin.");
            if (rows.Count > 60) return Bad("Bir sonuçta en çok 60 değer olabilir.");
            // If either bound is null the lifted comparison is false, so rows with one bound or
            // none pass.
            if (rows.Any(v => v.RefLow > v.RefHigh)) return Bad("Referans alt sınırı üst sınırdan büyük olamaz.");

            // A link is accepted only if the examination or attachment belongs to this animal.
            if (req.ExaminationId is { } examId &&
                !await db.Examinations.AnyAsync(e => e.Id == examId && e.AnimalId == animalId)) return Bad("Muayene bu hastaya ait değil.");
            if (req.AttachmentId is { } fileId &&
                !await db.Attachments.AnyAsync(f => f.Id == fileId && f.AnimalId == animalId)) return Bad("Dosya bu hastaya ait değil.");

            var result = new LabResult
            {
                AnimalId = animalId,
                ExaminationId = req.ExaminationId,
                AttachmentId = req.AttachmentId,
                Panel = panel,
                TakenOn = takenOn,
                Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim(),
                EnteredByName = current.UserName,
                Values = rows.Select((v, i) => new LabValue
                {
                    Name = v.Name.Trim(), Unit = v.Unit?.Trim() ?? "", Value = v.Value,
                    Text = string.IsNullOrWhiteSpace(v.Text) ? null : v.Text.Trim(),
                    RefLow = v.RefLow, RefHigh = v.RefHigh, Order = i
                }).ToList()
            };
            db.LabResults.Add(result);

            // Flags are computed from the new in-memory values only to build the log message.
            var abnormal = result.Values.Count(v => Flag(v) is "Düşük" or "Yüksek");
            // A waiting-for-lab status is reset once any result arrives, whether or not it has
            // abnormal values.
            if (animal.Status == "Lab bekliyor") animal.Status = "Sağlıklı";
            db.Log("Ekleme", "Laboratuvar", result.Id, $"{animal.Name}: {panel} · {result.Values.Count} değer{(abnormal > 0 ? $", {abnormal} referans dışı" : "")}");
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/lab-results/{result.Id}", Shape(result));
        }).Requires("clinical.write");

        api.MapDelete("/lab-results/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            var r = await db.LabResults.FirstOrDefaultAsync(x => x.Id == id);
            if (r is null) return Missing("Sonuç");
            // The row and its values stay in the database, and only the archive flag changes.
            r.IsArchived = true;
            db.Log("Silme", "Laboratuvar", id, $"{r.Panel} · {r.TakenOn:dd.MM.yyyy} kaldırıldı");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("clinical.write");
    }

    public sealed record ValueDto(string Name, string Unit, decimal? Value, string? Text, decimal? RefLow, decimal? RefHigh);
    public sealed record ResultRequest(string Panel, DateOnly? TakenOn, string? Notes, Guid? ExaminationId, Guid? AttachmentId, ValueDto[] Values);

    /// <summary>Katalog. Cat/Dog boşsa o tür için aralık yok demektir.</summary>
    private sealed record Analyte(string Name, string Unit, (decimal Low, decimal High)? Cat, (decimal Low, decimal High)? Dog);

    /// <summary>
    /// Each analyte holds an optional range per species, and a null range, as with urine protein
    /// and glucose, gives no suggested range for that analyte. The Diğer panel has no catalog
    /// analytes.
    /// </summary>
    private static readonly (string Name, Analyte[] Items)[] Panels =
    [
        ("Hemogram", [
            new("WBC (lökosit)", "10³/µL", (5.5m, 19.5m), (6.0m, 17.0m)),
            new("RBC (eritrosit)", "10⁶/µL", (5.0m, 10.0m), (5.5m, 8.5m)),
            new("HGB (hemoglobin)", "g/dL", (8.0m, 15.0m), (12.0m, 18.0m)),
            new("HCT (hematokrit)", "%", (24m, 45m), (37m, 55m)),
            new("PLT (trombosit)", "10³/µL", (300m, 800m), (200m, 500m))
        ]),
        ("Biyokimya", [
            new("ALT", "U/L", (10m, 100m), (10m, 125m)),
            new("ALP", "U/L", (10m, 90m), (20m, 150m)),
            new("Üre (BUN)", "mg/dL", (15m, 35m), (7m, 27m)),
            new("Kreatinin", "mg/dL", (0.8m, 2.4m), (0.5m, 1.8m)),
            new("Glukoz", "mg/dL", (70m, 150m), (70m, 140m)),
            new("Total protein", "g/dL", (5.7m, 8.9m), (5.2m, 8.2m)),
            new("Albumin", "g/dL", (2.2m, 4.0m), (2.3m, 4.0m))
        ]),
        ("İdrar", [
            new("Dansite", "", (1.035m, 1.060m), (1.015m, 1.045m)),
            new("pH", "", (6.0m, 7.5m), (6.0m, 7.5m)),
            new("Protein", "", null, null),
            new("Glukoz", "", null, null)
        ]),
        ("Diğer", [])
    ];
}
