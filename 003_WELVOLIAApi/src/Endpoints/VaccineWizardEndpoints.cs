/*
 * Exposes HTTP endpoints for managing vaccine protocols per species and for building and saving a
 * vaccination plan for one animal. Protocol create and edit both run request fields through Apply,
 * which validates everything before writing any of it; Shape turns a protocol into the response
 * object with its derived dose and interval values and a human-readable summary. The plan GET only
 * computes suggestions from the animal's species protocols and its non-archived vaccination rows,
 * without writing. The plan POST then persists the chosen dates as open Vaccination rows, skipping
 * duplicates.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

public static class VaccineWizardEndpoints
{
    // Kalenderlerle aynı zaman — doğum, son uygulama, planlı tarih; Istanbul
    // eşiğinden kalırsa gece yarısı-03 arasında “bugün” bir gün geride durur.
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);

    /// <summary>
    /// Stored dose counts outside 1 to 6 are clamped, so 0 reads as one dose and 9 as six; every
    /// dose-based calculation and summary goes through this.
    /// </summary>
    static int DosesOf(VaccineProtocol p) => Math.Clamp(p.Doses, 1, 6);

    // DoseIntervalDays kolonu sonradan eklendi — 0/NULL eski satırlar için 21.
    static int IntervalOf(VaccineProtocol p) =>
        p.DoseIntervalDays is > 0 and <= 365 ? p.DoseIntervalDays : 21;

    /// <summary>
    /// The summary joins up to three parts with " · " and drops the age part when FirstDoseAgeWeeks
    /// is null or 0. Example: 8 weeks, 3 doses, interval 21, RepeatDays 365 gives "8 haftalıkken
    /// başlar · 3 doz, 21 gün arayla · yılda bir tekrar".
    /// </summary>
    static object Shape(VaccineProtocol p) => new
    {
        p.Id, p.Species, p.VaccineName, p.RepeatDays, p.FirstDoseAgeWeeks,
        doses = DosesOf(p), doseIntervalDays = IntervalOf(p), p.Version,
        summary = string.Join(" · ", new[]
        {
            p.FirstDoseAgeWeeks is > 0 ? $"{p.FirstDoseAgeWeeks} haftalıkken başlar" : null,
            DosesOf(p) > 1 ? $"{DosesOf(p)} doz, {IntervalOf(p)} gün arayla" : "tek doz",
            p.RepeatDays switch
            {
                <= 0 => "tekrar yok",
                365 => "yılda bir tekrar",
                180 => "6 ayda bir tekrar",
                90 => "3 ayda bir tekrar",
                30 => "ayda bir tekrar",
                _ => $"{p.RepeatDays} günde bir tekrar",
            },
        }.Where(x => x is not null)),
    };

    /// <summary>İstekteki alanları protokole yazar; sorun varsa nedenini döner.</summary>
    static string? Apply(VaccineProtocol p, ProtocolRequest req)
    {
        // Null becomes empty before trimming, so whitespace-only values fail the required checks,
        // and length limits apply to the trimmed text.
        var species = (req.Species ?? "").Trim();
        var name = (req.VaccineName ?? "").Trim();
        if (species.Length == 0) return "Tür gerekli.";
        if (name.Length == 0) return "Aşı adı gerekli.";
        if (species.Length > 40 || name.Length > 80) return "Tür ya da aşı adı çok uzun.";
        // Missing numbers fall back to defaults rather than to the protocol's current values, so a
        // PATCH that omits a field resets it.
        var repeat = req.RepeatDays ?? 365;
        var doses = req.Doses ?? 1;
        var interval = req.DoseIntervalDays ?? 21;
        if (repeat is < 0 or > 1825) return "Tekrar süresi 0 ile 1825 gün arasında olmalı (0: tekrar yok).";
        if (doses is < 1 or > 6) return "Doz sayısı 1 ile 6 arasında olmalı.";
        // The `is` pattern binds before `&&`, so the interval range is checked only for multi-dose
        // protocols; with one dose any interval value passes and is stored as given.
        if (doses > 1 && interval is < 1 or > 365) return "Doz aralığı 1 ile 365 gün arasında olmalı.";
        // A null FirstDoseAgeWeeks matches neither relational pattern and passes; 0 and null are
        // both stored as null.
        if (req.FirstDoseAgeWeeks is < 0 or > 104) return "İlk doz yaşı 0 ile 104 hafta arasında olmalı.";
        (p.Species, p.VaccineName, p.RepeatDays, p.Doses, p.DoseIntervalDays, p.FirstDoseAgeWeeks) =
            (species, name, repeat, doses, interval,
             req.FirstDoseAgeWeeks is > 0 ? req.FirstDoseAgeWeeks : null);
        // Null signals success; callers treat any string as the error message.
        return null;
    }

    public static void MapVaccineWizard(this RouteGroupBuilder api)
    {
        // The listing requires no permission, unlike the write endpoints below.
        api.MapGet("/vaccine-protocols", async (AppDbContext db) =>
        {
            // "Tüm protokoller" yönetim ekranında hepsi lazım.
            var all = await db.VaccineProtocols.Where(p => !p.IsArchived)
                .OrderBy(p => p.Species).ThenBy(p => p.VaccineName).ToListAsync();
            return Results.Ok(new
            {
                data = all.Select(Shape),
                // Dropdown için DB'deki mevcut türler.
                types = all.Select(p => p.Species).Distinct(),
            });
        });

        api.MapPost("/vaccine-protocols", async (ProtocolRequest req, AppDbContext db) =>
        {
            var p = new VaccineProtocol();
            if (Apply(p, req) is { } bad) return AuthExtensions.Bad(bad);
            // The duplicate check compares the trimmed values Apply wrote, and ignores archived
            // rows so an archived name can be reused.
            if (await db.VaccineProtocols.AnyAsync(x => !x.IsArchived && x.Species == p.Species && x.VaccineName == p.VaccineName))
                return AuthExtensions.Conflict(p.Species + " için “" + p.VaccineName + "” protokolü zaten var.");
            db.VaccineProtocols.Add(p);
            // The log entry is added before SaveChangesAsync, so it is saved together with the
            // protocol.
            db.Log("Ekleme", "Aşı protokolü", p.Id, p.Species + " · " + p.VaccineName);
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/vaccine-protocols/{p.Id}", Shape(p));
        }).Requires("settings.manage");

        api.MapPatch("/vaccine-protocols/{id:guid}", async (Guid id, ProtocolRequest req, AppDbContext db) =>
        {
            // Archived protocols are reported as missing, the same as unknown ids.
            if (await db.VaccineProtocols.FirstOrDefaultAsync(x => x.Id == id && !x.IsArchived) is not { } p)
                return AuthExtensions.Missing("Protokol");
            // Apply mutates the tracked entity, but an error or conflict returns before
            // SaveChangesAsync, so nothing is persisted.
            if (Apply(p, req) is { } bad) return AuthExtensions.Bad(bad);
            // Unique key = Species+VaccineName; adının başkasıyla çakışması konflikt.
            if (await db.VaccineProtocols.AnyAsync(x => !x.IsArchived && x.Id != id && x.Species == p.Species && x.VaccineName == p.VaccineName))
                return AuthExtensions.Conflict(p.Species + " için “" + p.VaccineName + "” protokolü zaten var.");
            db.Log("Güncelleme", "Aşı protokolü", p.Id, p.Species + " · " + p.VaccineName);
            await db.SaveChangesAsync();
            return Results.Ok(Shape(p));
        }).Requires("settings.manage");

        // Bilerek soft delete + audit.
        api.MapDelete("/vaccine-protocols/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            if (await db.VaccineProtocols.FirstOrDefaultAsync(x => x.Id == id && !x.IsArchived) is not { } p)
                return AuthExtensions.Missing("Protokol");
            // The row is kept and only flagged; every query here filters on IsArchived.
            p.IsArchived = true;
            db.Log("Silme", "Aşı protokolü", p.Id, p.Species + " · " + p.VaccineName);
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("settings.manage");

        // Computes suggestions only; the client sends chosen items to the POST below to save them.
        api.MapGet("/animals/{animalId:guid}/vaccine-plan", async (Guid animalId, DateOnly? start, AppDbContext db) =>
        {
            var a = await db.Animals.Include(a => a.Vaccinations)
                .FirstOrDefaultAsync(a => a.Id == animalId);
            if (a is null) return AuthExtensions.Missing("Hasta");
            var today = Today;
            // Geçmişe tarih de geçer (bir süre atlayıp bugünden gidilebilsin diye),
            // ama bir haftadan eski ya da bir yıldan ileri tarih reddedilir.
            var from = start ?? today;
            // Accepted range is today minus 7 days through today plus one year, inclusive.
            if (from < today.AddDays(-7) || from > today.AddYears(1))
                return AuthExtensions.Bad("Başlangıç tarihi bugünden en çok bir yıl ileride olabilir.");
            // Protocols match the animal by exact Species string, and vaccination rows match
            // protocols by exact VaccineName.
            var protocols = await db.VaccineProtocols
                .Where(p => !p.IsArchived && p.Species == a.Species)
                .OrderBy(p => p.VaccineName).ToListAsync();
            // Önceki uygulamalar — "zaten yapıldı mı?" uyarısı için.
            var records = a.Vaccinations.Where(v => !v.IsArchived).ToList();
            var plan = protocols.Select(p =>
            {
                var mine = records.Where(v => v.VaccineName == p.VaccineName).ToList();
                // Open plan rows are those not yet applied but carrying a due date.
                var planned = mine.Where(v => v.AppliedOn is null && v.DueOn is not null).OrderBy(v => v.DueOn).ToList();
                // Max over no applied rows yields null, which sends control to the "never given"
                // branch.
                var lastApplied = mine.Where(v => v.AppliedOn is not null).Max(v => v.AppliedOn);
                var items = new List<object>();
                // When a dose is already planned, the group comes back with an empty item list so
                // nothing new is proposed for that vaccine.
                if (planned.Count > 0)
                {
                    return new
                    {
                        protocol = Shape(p), label = "Planlı",
                        note = "Zaten planlı: " + string.Join(", ", planned.Select(v => v.DueOn!.Value.ToString("dd.MM.yyyy"))),
                        items,
                    };
                }
                string label;
                string note;
                if (lastApplied is { } last)
                {
                    if (p.RepeatDays <= 0)
                    {
                        label = "Tamam";
                        note = $"Son uygulama {last:dd.MM.yyyy}; bu aşının tekrarı yok.";
                    }
                    else
                    {
                        var due = last.AddDays(p.RepeatDays);
                        // Example: last dose applied 400 days before `from` with RepeatDays 365
                        // gives a due date 35 days before `from`, so the label is Gecikmiş and the
                        // item is placed on `from` with bucket true.
                        var late = due < from;
                        label = late ? "Gecikmiş" : "Tekrar";
                        note = late ? $"Son uygulama {last:dd.MM.yyyy}; tekrarı {due:dd.MM.yyyy} tarihinde yapılmalıydı."
                                    : $"Son uygulama {last:dd.MM.yyyy}; sıradaki tekrar.";
                        items.Add(new { vaccineName = p.VaccineName, dueOn = late ? from : due, label = "Tekrar", bucket = late });
                    }
                }
                else
                {
                    // Hiç yapılmadıysa ilk doz seçilen tarihte; hayvan o tarihte ilk doz yaşına
                    // henüz gelmiyorsa doğum tarihi + ilk doz haftası.
                    var first = from;
                    // Example: FirstDoseAgeWeeks 8 puts the age threshold 56 days after birth; if
                    // that is after `from`, the first dose moves to that day.
                    if (a.BirthDate is { } born && p.FirstDoseAgeWeeks is { } wk && born.AddDays(wk * 7) > from)
                        first = born.AddDays(wk * 7);
                    // Çok dozlu aşıda sonraki dozlar ilk dozdan doz aralığı kadar gün arayla planlanır.
                    var doses = DosesOf(p);
                    // Example: 3 doses with interval 21 yields items on first, first+21 and
                    // first+42.
                    for (var i = 0; i < doses; i++)
                        items.Add(new { vaccineName = p.VaccineName, dueOn = first.AddDays(i * IntervalOf(p)), label = doses > 1 ? $"{i + 1}. doz" : "İlk uygulama", bucket = false });
                    label = "Yeni";
                    note = first > from ? $"Hiç yapılmamış; {p.FirstDoseAgeWeeks} haftalık olunca başlar." : "Hiç yapılmamış.";
                }
                return new { protocol = Shape(p), label, note, items };
            }).ToList();
            return Results.Ok(new
            {
                animal = new { a.Id, a.Name, a.Species, a.BirthDate },
                from,
                plan,
                total = plan.Sum(g => g.items.Count),
                allPlanned = protocols.Count == 0,
                note = "Dizinin son dozu uygulandığında sıradaki tekrar kendiliğinden planlanır.",
            });
        });

        api.MapPost("/animals/{animalId:guid}/vaccine-plan", async (Guid animalId, PlanRequest req, AppDbContext db) =>
        {
            var a = await db.Animals.Include(a => a.Vaccinations)
                .FirstOrDefaultAsync(a => a.Id == animalId);
            if (a is null) return AuthExtensions.Missing("Hasta");
            // A null item list or items without a date are dropped before counting, so the 1 to 40
            // limit applies to dated items only.
            var wanted = req.Items?.Where(i => i.DueOn is not null).ToList() ?? [];
            if (wanted.Count == 0) return AuthExtensions.Bad("Planlanacak en az bir aşı seçin.");
            if (wanted.Count > 40) return AuthExtensions.Bad("Bir seferde en çok 40 aşı planlanabilir.");
            var today = Today;
            // Saved dates may run from 7 days ago to three years ahead, a wider window than the
            // plan preview's one year.
            if (wanted.Any(i => i.DueOn < today.AddDays(-7) || i.DueOn > today.AddYears(3)))
                return AuthExtensions.Bad("Aşı tarihleri bugünden en çok üç yıl ileride olabilir.");
            int added = 0, skipped = 0;
            // Items are processed in date order.
            foreach (var item in wanted.OrderBy(i => i.DueOn))
            {
                var name = item.VaccineName.Trim();
                // Aynı isim ve tarihli açık plan satırı varsa atla — aynı aşıyı yan yana iki satır açma.
                if (a.Vaccinations.Any(v => !v.IsArchived && v.AppliedOn is null && v.VaccineName == name && v.DueOn == item.DueOn))
                {
                    skipped++;
                    continue;
                }
                var v = new Vaccination { AnimalId = animalId, VaccineName = name, DueOn = item.DueOn };
                db.Vaccinations.Add(v);
                a.Vaccinations.Add(v);
                added++;
            }
            // The audit entry is written only when at least one row was added; SaveChangesAsync
            // still runs either way.
            if (added > 0) db.Log("Planlama", "Aşı", a.Id, $"{a.Name}: aşı sihirbazıyla {added} aşı planlandı");
            await db.SaveChangesAsync();
            return Results.Ok(new { added, skipped });
        }).Requires("clinical.write");
    }

    /// <summary>
    /// All fields are nullable so Apply can report missing values with its own messages.
    /// </summary>
    public sealed record ProtocolRequest(string? Species, string? VaccineName, int? RepeatDays, int? FirstDoseAgeWeeks, int? Doses, int? DoseIntervalDays);
    public sealed record PlanItem(string VaccineName, DateOnly? DueOn);
    /// <summary>
    /// Items may be null; the POST treats that as an empty selection.
    /// </summary>
    public sealed record PlanRequest(PlanItem[]? Items);
}
