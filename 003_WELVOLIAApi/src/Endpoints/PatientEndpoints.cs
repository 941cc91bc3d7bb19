/*
 * Registers the owner and animal HTTP endpoints on the given route group, using the database
 * context for storage. Writes follow one path: validate the request, copy it onto an entity with
 * Apply or ApplyAnimal, queue an entry through db.Log, then save everything in a single
 * SaveChangesAsync. Both PATCH handlers can pin the client's Version as the original value for
 * optimistic concurrency. Every write endpoint is chained with Requires("records.write"). Weight
 * changes append a WeightRecord and also update the animal's current weight.
 */
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Api;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// Hastalar, sahipler ve sağlık kayıtları uçları (sahipler, hastalar, kilo takibi).
/// </summary>
public static class PatientEndpoints
{
    // ---------- Sahipler ----------

    /// <summary>Sahip ekleme/güncelleme isteği; <see cref="KvkkConsent"/> true geçilirse onay zamanı kaydedilir, false geçilirse silinir.</summary>
    public sealed record OwnerRequest(string FullName, string Phone, string? Email, string? Address,
        string? NationalId, string? Notes, bool? KvkkConsent, bool? MessagingConsent, long? Version);

    /// <summary>Hasta ekleme/güncelleme isteği; <see cref="NewOwner"/> verildiyse yeni sahip de oluşturulur.</summary>
    public sealed record AnimalRequest(Guid? OwnerId, OwnerRequest? NewOwner, string Name, string Species, string? Breed,
        string Sex, string? Color, bool Neutered, DateOnly? BirthDate, string? IdentifierType, string? IdentifierNo,
        string? Alert, string? Status, decimal? WeightKg, long? Version);

    /// <summary>Hasta kilo ekleme isteği (ölçüm tarihi verilmezse bugüne kaydolur).</summary>
    public sealed record WeightRequest(decimal WeightKg, DateOnly? MeasuredOn);

    /// <summary>
    /// One tone is picked at random per new animal in POST /animals. ApplyAnimal never touches
    /// Tone, so it stays fixed across later edits.
    /// </summary>
    private static readonly string[] Tones = new[] { "teal", "indigo", "emerald", "amber", "coral", "violet" };
    /// <summary>
    /// The local date: current UTC time shifted by the Seed.Istanbul offset, then truncated to a
    /// date. Default weight dates and vaccine day counts use it, so they follow the local calendar
    /// rather than the UTC one.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);

    /// <summary>Sahip istek doğrulaması: ad ve telefon zorunlu. Ek kayıt/güncelleme uçları da bunu paylaşır.</summary>
    private static IResult? Validate(OwnerRequest o)
    {
        // Only name and phone are checked, and whitespace-only counts as missing. The first
        // failure is returned on its own.
        if (string.IsNullOrWhiteSpace(o.FullName)) return AuthExtensions.Bad("Sahip adı gerekli.");
        if (string.IsNullOrWhiteSpace(o.Phone)) return AuthExtensions.Bad("Sahip telefonu gerekli.");
        // A null result means valid. Callers test for a failure with the `is { } bad` pattern and
        // return it directly.
        return null;
    }

    /// <summary>
    /// Overwrites every owner field from the request, so an omitted optional field such as Email
    /// becomes null on update. Callers must run Validate first, because FullName and Phone are
    /// trimmed without null checks.
    /// </summary>
    private static void Apply(Owner owner, OwnerRequest r)
    {
        owner.FullName = r.FullName.Trim();
        owner.Phone = r.Phone.Trim();
        owner.Email = r.Email?.Trim();
        owner.Address = r.Address?.Trim();
        owner.NationalId = r.NationalId?.Trim();
        owner.Notes = r.Notes?.Trim();
        // Onay gelirse ilk onay zamanı kaydedilir; ret gelirse onay zamanı silinir.
        if (r.KvkkConsent == true && owner.KvkkConsentAtUtc is null) owner.KvkkConsentAtUtc = DateTime.UtcNow;
        // Three-state consent. True stamps the time only if none is recorded yet, so the first
        // consent time is kept. False clears it. Null leaves it unchanged.
        if (r.KvkkConsent == false) owner.KvkkConsentAtUtc = null;
        // Messaging consent changes only when the request carries a value.
        if (r.MessagingConsent is { } m) owner.MessagingConsent = m;
    }

    /// <summary>Sahip ve hasta uçlarını kaydeder: liste/arama, detay, ekleme, güncelleme, kilo ekleme.</summary>
    public static void MapPatients(this RouteGroupBuilder api)
    {
        // Ad/telefon araması (sunucu tarafı süzme).
        api.MapGet("/owners", async (AppDbContext db, string? q) =>
        {
            // The query stays composable, so the optional filter, ordering, cap and projection all
            // run in the database.
            var owners = db.Owners.AsQueryable();
            if (!string.IsNullOrWhiteSpace(q))
            {
                // Wraps the trimmed text in wildcards for a substring match. Any % or _ the user
                // types also acts as a LIKE wildcard.
                var like = $"%{q.Trim()}%"; // SQLite LIKE, ASCII için büyük/küçük duyarsız
                // A row matches when either the name or the phone contains the text.
                owners = owners.Where(o => EF.Functions.Like(o.FullName, like) || EF.Functions.Like(o.Phone, like));
            }
            // Sorted by name and capped at 200 rows. animalCount is computed inside the query and
            // counts only non-archived animals.
            var rows = await owners.OrderBy(o => o.FullName).Take(200)
                .Select(o => new { o.Id, o.FullName, o.Phone, o.Email, animalCount = o.Animals.Count(a => !a.IsArchived) })
                .ToListAsync();
            return Results.Ok(rows);
        });

        api.MapGet("/owners/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            // Animals are included without an archive filter, unlike the count in the owner list.
            var o = await db.Owners.Include(x => x.Animals).FirstOrDefaultAsync(x => x.Id == id);
            if (o is null) return AuthExtensions.Missing("Sahip");
            // Loads all of the owner's invoices with their payments and sums Total minus paid
            // amounts in memory. Example: a 500 invoice with 200 paid plus an unpaid 300 invoice
            // gives 600. Overpayment makes the balance negative.
            var balance = (await db.Invoices.Include(i => i.Payments).Where(i => i.OwnerId == id).ToListAsync())
                .Sum(i => i.Total - i.Payments.Sum(p => p.Amount));
            return Results.Ok(new
            {
                o.Id, o.FullName, o.Phone, o.Email, o.Address, o.NationalId, o.Notes,
                o.KvkkConsentAtUtc, o.MessagingConsent,
                o.Version, balance,
                animals = o.Animals.Select(a => new { a.Id, a.Name, a.Species, a.Breed, a.PhotoKey, a.Tone })
            });
        });

        api.MapPost("/owners", async (OwnerRequest req, AppDbContext db) =>
        {
            if (Validate(req) is { } bad) return bad;
            var owner = new Owner();
            Apply(owner, req);
            db.Owners.Add(owner);
            // The log entry is queued before saving, so it is written in the same SaveChangesAsync
            // as the owner.
            db.Log("Ekleme", "Sahip", owner.Id, $"{owner.FullName} eklendi");
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/owners/{owner.Id}", new { id = owner.Id });
        }).Requires("records.write");

        // Düzeltme.
        api.MapPatch("/owners/{id:guid}", async (Guid id, OwnerRequest req, AppDbContext db) =>
        {
            if (Validate(req) is { } bad) return bad;
            var owner = await db.Owners.FirstOrDefaultAsync(o => o.Id == id);
            if (owner is null) return AuthExtensions.Missing("Sahip");
            // Setting the original Version makes the update check against the client's copy. When
            // Version is omitted, the original stays the value just loaded, so no stale-client
            // comparison happens.
            if (req.Version is { } v) db.Entry(owner).Property(o => o.Version).OriginalValue = v; // iyimser eşzamanlılık
            // Apply replaces all fields, so PATCH behaves as a full replace of the owner's
            // editable data.
            Apply(owner, req);
            db.Log("Güncelleme", "Sahip", owner.Id, $"{owner.FullName} güncellendi");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("records.write");

        // ---------- Hastalar (arama/süzme + detay) ----------

        // Liste + arama + süzme.
        api.MapGet("/animals", async (AppDbContext db, string? q, string? filter) =>
        {
            // Loads every animal with its owner and vaccinations into memory, newest visit first,
            // with no paging. All filtering below happens in memory.
            var all = await db.Animals.Include(a => a.Owner).Include(a => a.Vaccinations)
                .OrderByDescending(a => a.LastVisitUtc).ToListAsync();
            // Captured once so every row's day count uses the same date.
            var today = Today;
            var rows = all.Select(a =>
            {
                // The next vaccine is the earliest due date among non-archived, not-yet-applied
                // entries that have a due date. days is the due date minus today: due ten days
                // after today gives 10, and overdue gives a negative number.
                var next = a.Vaccinations.Where(v => !v.IsArchived && v.AppliedOn is null && v.DueOn is not null)
                    .OrderBy(v => v.DueOn).FirstOrDefault();
                return new
                {
                    a.Id, a.Name, a.Species, a.Breed, a.Sex, a.BirthDate, a.WeightKg, a.IdentifierType, a.IdentifierNo,
                    a.Status, a.Tone, a.PhotoKey, a.Alert, a.LastVisitUtc,
                    owner = new { id = a.OwnerId, name = a.Owner?.FullName ?? "", phone = a.Owner?.Phone ?? "" },
                    nextVaccine = next is null ? null
                        : new { name = next.VaccineName, dueOn = next.DueOn, days = next.DueOn!.Value.DayNumber - today.DayNumber }
                };
            }).ToList();
            // Each chip counts matches over all rows, before the filter and search, so chip counts
            // don't change with q or filter.
            object Chip(string label, Func<object, bool> match) => new { label, count = rows.Count(r => match(r)) };
            // The rows are anonymous objects, so the predicates read properties through dynamic.
            // The 14-day test also matches overdue vaccines, since their days value is negative.
            static bool VaccineDueSoon(object r) =>
                ((dynamic)r).nextVaccine is not null && ((dynamic)r).nextVaccine.days <= 14;
            static bool InTreatment(object r) =>
                ((dynamic)r).Status == "Tedavide" || ((dynamic)r).Status == "Muayenede";
            // The chip labels match the filter values handled by the switch below.
            object[] chips =
            [
                Chip("Tümü", _ => true),
                Chip("Kedi", r => ((dynamic)r).Species == "Kedi"),
                Chip("Köpek", r => ((dynamic)r).Species == "Köpek"),
                Chip("Büyükbaş", r => ((dynamic)r).Species == "Büyükbaş"),
                Chip("Aşısı yaklaşan", VaccineDueSoon),
                Chip("Tedavide", InTreatment)
            ];
            IEnumerable<object> list = rows;
            // Known labels pick their predicate. Any other value is compared exactly against
            // Species, so an unrecognised value yields an empty list.
            list = filter switch
            {
                null or "" or "Tümü" => list,
                "Aşısı yaklaşan" => list.Where(VaccineDueSoon),
                "Tedavide" => list.Where(InTreatment),
                _ => list.Where(r => ((dynamic)r).Species == filter)
            };
            if (!string.IsNullOrWhiteSpace(q))
            {
                // Lowercasing with tr-TR applies Turkish rules, so "I" becomes "ı" and "İ" becomes
                // "i" on both the needle and the text.
                var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
                var needle = q.Trim().ToLower(tr);
                // Name, owner name, breed and identifier are joined with spaces, and nulls format
                // as empty. A query that spans two adjacent fields, such as a name followed by the
                // owner's name, can therefore match.
                list = list.Where(r => string.Format("{0} {1} {2} {3}",
                    ((dynamic)r).Name, ((dynamic)r).owner.name, ((dynamic)r).Breed, ((dynamic)r).IdentifierNo).ToLower(tr).Contains(needle));
            }
            // total and owners count all loaded animals, not the filtered items.
            return Results.Ok(new
            {
                total = rows.Count,
                owners = all.Select(a => a.OwnerId).Distinct().Count(),
                chips,
                items = list.ToList()
            });
        });

        // Detay (muayene + aşı + lab + yatış akışı).
        api.MapGet("/animals/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            var a = await db.Animals.Include(x => x.Owner)
                .Include(x => x.Weights).Include(x => x.Vaccinations)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (a is null) return AuthExtensions.Missing("Hasta");
            var today = Today;
            // Son 30 muayene, reçeteleriyle birlikte.
            var exams = (await db.Examinations.Include(e => e.Prescription)
                .Where(e => e.AnimalId == id).OrderByDescending(e => e.StartedAtUtc).Take(30).ToListAsync());
            // Other animals of the same owner, with no archive filter.
            var siblings = await db.Animals.Where(x => x.OwnerId == a.OwnerId && x.Id != id)
                .Select(x => new { x.Id, x.Name, x.PhotoKey, x.Tone }).ToListAsync();
            // The exams are ordered by start time, newest first, so this is the most recently
            // started exam that is completed.
            var exam = exams.FirstOrDefault(e => e.IsCompleted); // son tamamlanan muayene
            var stays = await db.Hospitalizations.Where(h => h.AnimalId == id).ToListAsync();
            // Abnormal counts values below RefLow or above RefHigh. A missing bound skips that
            // side, and a value without a number never counts. Example: 12 with a range of 5 to 10
            // is abnormal.
            var labs = (await db.LabResults.Include(r => r.Values).Where(r => r.AnimalId == id).ToListAsync())
                .Select(r => new
                {
                    r.Id, r.Panel, r.TakenOn, r.EnteredByName, Count = r.Values.Count,
                    Abnormal = r.Values.Count(v => v.Value is { } x && (v.RefLow is { } lo && x < lo || v.RefHigh is { } hi && x > hi))
                }).ToList();
            // Distinct applier ids are resolved to display names in one query. A user id not found
            // there yields a null byName.
            var appliers = a.Vaccinations.Where(v => v.AppliedByUserId is not null).Select(v => v.AppliedByUserId!.Value).Distinct().ToList();
            var applierNames = await db.Users.Where(u => appliers.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.DisplayName);
            // Four sources are merged into one anonymous shape. Date-only vaccinations and labs
            // are placed at 09:00, and a stay uses its discharge time, or its admission time while
            // ongoing. The exam field carries the item's own id whatever its kind. Only completed
            // exams among the 30 loaded ones appear, and the newest 40 entries are kept.
            var timeline = exams.Where(e => e.IsCompleted)
                .Select(e => new
                {
                    at = e.CompletedAtUtc!.Value, kind = "Muayene", tone = "teal",
                    title = string.IsNullOrWhiteSpace(e.Diagnoses) ? "Muayene" : e.Diagnoses.Replace("|", ", "),
                    detail = e.Complaint, byName = e.VetName, exam = (Guid?)e.Id
                })
                .Concat(a.Vaccinations.Where(v => v.AppliedOn is not null && !v.IsArchived).Select(v => new
                {
                    at = v.AppliedOn!.Value.ToDateTime(new TimeOnly(9, 0)), kind = "Aşı", tone = "emerald",
                    title = v.VaccineName, detail = v.LotNo is null ? "Uygulandı." : $"Parti: {v.LotNo}", byName = "", exam = (Guid?)v.Id
                }))
                .Concat(labs.Select(l => new
                {
                    at = l.TakenOn.ToDateTime(new TimeOnly(9, 0)), kind = "Laboratuvar", tone = "indigo",
                    title = l.Panel, detail = l.Abnormal > 0 ? $"{l.Count} değer · {l.Abnormal} referans dışı" : $"{l.Count} değer · referans dışı yok", byName = l.EnteredByName, exam = (Guid?)l.Id
                }))
                .Concat(stays.Select(h => new
                {
                    at = h.DischargedAtUtc ?? h.AdmittedAtUtc, kind = "Yatış", tone = "violet",
                    title = h.Reason,
                    detail = h.DischargedAtUtc is null ? $"Yatıyor{(h.Cage.Length > 0 ? " · " + h.Cage : "")}"
                        : $"Taburcu edildi{(string.IsNullOrWhiteSpace(h.DischargeNote) ? "" : ": " + h.DischargeNote)}",
                    byName = h.VetName, exam = (Guid?)h.Id
                }))
                .OrderByDescending(x => x.at).Take(40).ToList();
            // Vaccinations list applied entries before pending ones, each ordered by due date or
            // else applied date. Prescriptions come from loaded exams completed in the last 30 UTC
            // days, up to 8 items. The active exam and stay are the first open ones found.
            return Results.Ok(new
            {
                a.Id, a.Name, a.Species, a.Breed, a.Sex, a.Color, a.Neutered, a.BirthDate, a.WeightKg,
                a.IdentifierType, a.IdentifierNo, a.Status, a.Tone, a.PhotoKey, a.Alert, a.LastVisitUtc, a.Version,
                owner = new { id = a.OwnerId, name = a.Owner.FullName, phone = a.Owner.Phone, email = a.Owner.Email },
                siblings = siblings.Select(x => new { x.Id, x.Name, x.PhotoKey, x.Tone }).ToList(),
                weights = a.Weights.Where(w => !w.IsArchived).OrderBy(w => w.MeasuredOn).Select(w => new { w.MeasuredOn, w.WeightKg }),
                latestExam = exam is null ? null : new { exam.TemperatureC, exam.PulsePerMin, exam.RespirationPerMin, at = exam.CompletedAtUtc },
                vaccinations = a.Vaccinations.Where(v => !v.IsArchived).OrderBy(v => v.AppliedOn is null ? 1 : 0).ThenBy(v => v.DueOn ?? v.AppliedOn)
                    .Select(v => new { v.Id, name = v.VaccineName, applied = v.AppliedOn, due = v.DueOn, lot = v.LotNo, notes = v.Notes,
                        byName = v.AppliedByUserId is { } u && applierNames.TryGetValue(u, out var n) ? n : null,
                        days = v.DueOn is { } d ? d.DayNumber - today.DayNumber : (int?)null }),
                timeline,
                // Son 30 günde tamamlanan muayenelerin reçete kalemleri.
                prescriptions = exams.Where(e => e.IsCompleted && e.CompletedAtUtc > DateTime.UtcNow.AddDays(-30))
                    .SelectMany(e => e.Prescription.Select(p => new { drug = p.Name, dose = p.Dose, duration = p.Duration,
                        issuedAt = e.CompletedAtUtc }))
                    .Take(8),
                // Açık muayene ve süren yatış.
                activeExamId = exams.FirstOrDefault(e => !e.IsCompleted)?.Id, activeStayId = stays.FirstOrDefault(h => h.DischargedAtUtc is null)?.Id
            });
        });

        // Yeni hasta (sahip seçili ya da yeni sahip bilgisiyle).
        api.MapPost("/animals", async (AnimalRequest req, AppDbContext db, ICurrentUser current) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrWhiteSpace(req.Species))
                return AuthExtensions.Bad("Hasta adı ve türü gerekli.");
            Owner owner;
            // A given OwnerId takes precedence, and NewOwner is then ignored.
            if (req.OwnerId is { } ownerId)
            {
                owner = await db.Owners.FirstOrDefaultAsync(o => o.Id == ownerId) ?? null!;
                if (owner is null) return AuthExtensions.Missing("Sahip");
            }
            else
            {
                if (req.NewOwner is null) return AuthExtensions.Bad("Bir sahip seçin ya da yeni sahip bilgisi girin.");
                if (Validate(req.NewOwner) is { } ownerBad) return ownerBad;
                owner = new Owner();
                Apply(owner, req.NewOwner);
                // The new owner is saved in the same SaveChangesAsync as the animal.
                db.Owners.Add(owner);
            }
            // The branch comes from the current user. Status starts as "Yeni kayıt" but is
            // replaced if the request supplies a non-blank one.
            var animal = new Animal
            {
                BranchId = current.BranchId ?? Guid.Empty, OwnerId = owner.Id,
                Tone = Tones[Random.Shared.Next(Tones.Length)], Status = "Yeni kayıt"
            };
            // Runs after the initializer so request values override the defaults set there.
            ApplyAnimal(animal, req);
            db.Animals.Add(animal);
            // An initial weight is also stored as a history record dated Today.
            if (req.WeightKg is { } first)
                db.Weights.Add(new WeightRecord { AnimalId = animal.Id, MeasuredOn = Today, WeightKg = first });
            db.Log("Ekleme", "Hasta", animal.Id, $"{animal.Name} ({animal.Species}) · sahibi {owner.FullName}");
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/animals/{animal.Id}", new { id = animal.Id, ownerId = owner.Id });
        }).Requires("records.write");

        // Hasta kartı düzenleme; kilo değiştiyse yeni kilo kaydı da eklenir.
        api.MapPatch("/animals/{id:guid}", async (Guid id, AnimalRequest req, AppDbContext db) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name) || string.IsNullOrWhiteSpace(req.Species))
                return AuthExtensions.Bad("Hasta adı ve türü gerekli.");
            var animal = await db.Animals.FirstOrDefaultAsync(a => a.Id == id);
            if (animal is null) return AuthExtensions.Missing("Hasta");
            if (req.Version is { } v) db.Entry(animal).Property(a => a.Version).OriginalValue = v;
            // The owner changes only when a different OwnerId is given and that owner exists.
            // NewOwner is ignored on update.
            if (req.OwnerId is { } newOwner && newOwner != animal.OwnerId)
            {
                if (!await db.Owners.AnyAsync(o => o.Id == newOwner)) return AuthExtensions.Missing("Sahip");
                animal.OwnerId = newOwner;
            }
            // The previous weight is captured before ApplyAnimal overwrites it. Example: 4.2
            // changed to 4.5 adds a record, resending 4.2 adds none, and null leaves the weight
            // untouched.
            var prevWeight = animal.WeightKg;
            ApplyAnimal(animal, req);
            if (req.WeightKg is { } w && w != prevWeight)
                db.Weights.Add(new WeightRecord { AnimalId = animal.Id, MeasuredOn = Today, WeightKg = w });
            db.Log("Güncelleme", "Hasta", animal.Id, $"{animal.Name} güncellendi");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("records.write");

        // Kilo takibi: her ekleme ayrı kayıt olarak saklanır; hastanın güncel kilosu da güncellenir.
        api.MapPost("/animals/{id:guid}/weights", async (Guid id, WeightRequest req, AppDbContext db) =>
        {
            // Accepted weights lie above 0 and up to 2000 inclusive.
            if (req.WeightKg <= 0 || req.WeightKg > 2000) return AuthExtensions.Bad("Kilo değeri geçersiz.");
            var animal = await db.Animals.FirstOrDefaultAsync(a => a.Id == id);
            if (animal is null) return AuthExtensions.Missing("Hasta");
            // MeasuredOn defaults to Today. The current weight is set to this value whatever date
            // is given.
            db.Weights.Add(new WeightRecord { AnimalId = id, MeasuredOn = req.MeasuredOn ?? Today, WeightKg = req.WeightKg });
            animal.WeightKg = req.WeightKg;
            db.Log("Ekleme", "Kilo", id, $"{animal.Name}: {req.WeightKg} kg");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("records.write");
    }

    /// <summary>
    /// Shared by animal creation and update. Optional text fields are trimmed, and nulls clear the
    /// stored value.
    /// </summary>
    private static void ApplyAnimal(Animal a, AnimalRequest r)
    {
        a.Name = r.Name.Trim();
        a.Species = r.Species.Trim();
        a.Breed = r.Breed?.Trim();
        // A missing sex is stored as an empty string rather than null.
        a.Sex = r.Sex?.Trim() ?? "";
        a.Color = r.Color?.Trim();
        a.Neutered = r.Neutered;
        a.BirthDate = r.BirthDate;
        // The default identifier type depends on the already-trimmed species: "Büyükbaş" gets
        // "Küpe", every other species gets "Mikroçip".
        a.IdentifierType = string.IsNullOrWhiteSpace(r.IdentifierType) ? (a.Species == "Büyükbaş" ? "Küpe" : "Mikroçip") : r.IdentifierType.Trim();
        a.IdentifierNo = r.IdentifierNo?.Trim();
        // A blank alert is stored as null.
        a.Alert = string.IsNullOrWhiteSpace(r.Alert) ? null : r.Alert.Trim();
        // Status and weight are overwritten only when supplied, so omitting them keeps the current
        // values.
        if (!string.IsNullOrWhiteSpace(r.Status)) a.Status = r.Status.Trim();
        if (r.WeightKg is { } w) a.WeightKg = w;
    }
}
