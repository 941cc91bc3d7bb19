/*
 * Exposes the farm and herd endpoints: list, create, update and archive farms; add, edit and
 * remove herd animals; and record batch treatments. The add-animal and edit-animal endpoints share
 * one validation step, ApplyAnimal, which checks every field before it changes anything. A farm's
 * Campaign text drives each animal's CampaignDue flag. A new animal gets the flag when the
 * campaign is non-empty, a changed campaign sets it again on the live herd, a cleared campaign
 * turns it off, and a batch treatment clears it for the chosen tags. Removals are soft
 * (IsArchived), and every read and count skips archived rows. Batch treatments require
 * "clinical.write"; the other write endpoints require "records.write".
 */
using System.Security.Claims;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

public static class FarmEndpoints
{
    /// <summary>
    /// The same record serves both POST and PATCH, so a PATCH replaces every farm field rather than
    /// merging. Omitted strings become "" or null. The JSON names "farmNo" and "managerName" bind
    /// to Place and OwnerName.
    /// </summary>
    public sealed record FarmRequest(string Name, [property: JsonPropertyName("farmNo")] string Place, [property: JsonPropertyName("managerName")] string OwnerName,
        string? Phone, string Campaign, string? HoldingNo = null);

    /// <summary>
    /// Version is read only by the animal PATCH endpoint; the add endpoint ignores it.
    /// </summary>
    public sealed record FarmAnimalRequest(string EarTag, string? Name, string Breed,
        string Group, DateOnly? BirthDate, string Health,
        [property: JsonPropertyName("dailyMilkLt")] decimal? DailyMilkLitres, [property: JsonPropertyName("calvingOn")] DateOnly? ExpectedCalvingOn, long? Version);

    /// Sürüden çıkarma — satır arşivlenir (geçmiş silinmez); neden zorunludur.
    public sealed record RemoveRequest(string Reason);

    /// Etikete toplu tedavi: bu sürüdeki seçili etiketlere, işletmenin
    /// bekleyen toplu tedavisi uygulanır (ürün/doz/süre bilgisiyle).
    public sealed record BatchRequest(string[] EarTags, [property: JsonPropertyName("product")] string? ProductName,
        [property: JsonPropertyName("lotCode")] string? LotNo, string? Dose, int? WithdrawalDays);

    /// <summary>
    /// The first entry is the default when Health is blank. The list endpoint sends this array to
    /// clients and counts "Tedavide" as Treated.
    /// </summary>
    public static readonly string[] HealthStates =
        ["Sağlıklı", "Gözlemde", "Tedavide"];

    /// <summary>
    /// The first entry is the default when Group is blank. The list endpoint counts "Sağmal" as
    /// Milking and "Gebe" as Pregnant.
    /// </summary>
    public static readonly string[] Groups =
        ["Sağmal", "Gebe", "Kuru", "Düve", "Buzağı", "Besi"];

    /// Hayvan alanlarını doğrular ve uygular; hata mesajı döner (tüm hayvanlar üstünden).
    private static string? ApplyAnimal(FarmAnimal animal, FarmAnimalRequest req,
        IEnumerable<FarmAnimal> herd)
    {
        // Every check runs before the first assignment, so an animal is left untouched when an
        // error string is returned.
        var tag = (req.EarTag ?? "").Trim();
        if (tag.Length == 0) return "Kulak numarası gerekli.";
        if (tag.Length > 30) return "Kulak numarası en çok 30 karakter olabilir.";
        // Ear-tag uniqueness is case-insensitive, and the animal itself is excluded by Id, so
        // re-saving the same tag passes. Archived animals are ignored, so the tag of a removed
        // animal can be reused. For example, "tr-01" conflicts with a live "TR-01".
        if (herd.Any(a => a.Id != animal.Id && !a.IsArchived
                && string.Equals(a.EarTag, tag, StringComparison.OrdinalIgnoreCase)))
            return $"{tag} kulak numarası bu işletmede zaten kayıtlı.";

        // Input is trimmed but matched case-sensitively against Groups, so "sağmal" is rejected.
        var group = string.IsNullOrWhiteSpace(req.Group) ? Groups[0] : req.Group.Trim();
        if (!Groups.Contains(group)) return "Geçersiz grup.";
        var health = string.IsNullOrWhiteSpace(req.Health) ? HealthStates[0] : req.Health.Trim();
        if (!HealthStates.Contains(health)) return "Geçersiz sağlık durumu.";
        // Today is accepted as a birth date; tomorrow is rejected.
        if (req.BirthDate is { } bd && bd > Ledger.Today) return "Doğum tarihi ileri bir tarih olamaz.";
        if (req.DailyMilkLitres is { } l && (l < 0 || l > 120))
            return "Günlük süt 0 ile 120 litre arasında olmalı.";
        // Calving dates up to 30 days in the past are allowed, for late records. Today minus 30
        // passes, and today minus 31 fails.
        if (req.ExpectedCalvingOn is { } ec && ec < Ledger.Today.AddDays(-30))
            return "Beklenen doğum tarihi çok eski.";

        animal.EarTag = tag;
        animal.Name = string.IsNullOrWhiteSpace(req.Name) ? null : req.Name.Trim();
        animal.Breed = req.Breed?.Trim() ?? "";
        animal.Group = group;
        animal.Health = health;
        animal.BirthDate = req.BirthDate;
        // Zero is stored as null, so 0 and "not given" look the same. For example, 0 becomes null
        // and 12.5 is kept.
        animal.DailyMilkLitres = req.DailyMilkLitres is > 0 ? req.DailyMilkLitres : null;
        animal.ExpectedCalvingOn = req.ExpectedCalvingOn;
        // Null means success. Callers turn a message containing "zaten kayıtlı" into 409 and any
        // other message into 400.
        return null;
    }

    public static void MapFarms(this RouteGroupBuilder api)
    {
        // Arşivlenmemiş işletmeler ada göre; sürüdeki hayvanlar kulak
        // numarasına göre sıralanır.
        api.MapGet("/farms", async (AppDbContext db) =>
        {
            // Today is read once so every Days value in the response counts from the same day.
            var today = Ledger.Today;
            var farms = await db.Farms.Include(f => f.Animals)
                .Where(f => !f.IsArchived).OrderBy(f => f.Name).ToListAsync();
            return Results.Ok(farms.Select(f =>
            {
                // Include loads archived animals too; they are filtered out here, so they never
                // appear in the totals or lists.
                var herd = f.Animals.Where(a => !a.IsArchived).OrderBy(a => a.EarTag).ToList();
                return new
                {
                    f.Id, f.Name, f.Place, f.OwnerName, f.Phone, f.HoldingNo, f.Campaign, f.NextVisit,
                    Groups, HealthStates,
                    Total = herd.Count,
                    Milking = herd.Count(a => a.Group == "Sağmal"),
                    Pregnant = herd.Count(a => a.Group == "Gebe"),
                    Pending = herd.Count(a => a.CampaignDue),
                    Treated = herd.Count(a => a.Health == "Tedavide"),
                    DailyMilk = herd.Sum(a => a.DailyMilkLitres ?? 0),
                    Animals = herd.Select(a => new
                    {
                        a.Id, a.EarTag, a.Name, a.Breed, a.BirthDate, a.Group, a.Health,
                        Milk = a.DailyMilkLitres, Due = a.CampaignDue, AppliedOn = a.CampaignAppliedOn,
                        CalvingOn = a.ExpectedCalvingOn, a.Version
                    }),
                    // Doğum takvimi — beklenenler, en yakın doğum üstte.
                    Births = herd.Where(a => a.ExpectedCalvingOn != null)
                        .OrderBy(a => a.ExpectedCalvingOn)
                        .Select(a => new
                        {
                            a.EarTag,
                            Name = a.Name ?? "İsimsiz",
                            Date = a.ExpectedCalvingOn,
                            Days = a.ExpectedCalvingOn!.Value.DayNumber - today.DayNumber,
                        })
                };
            }));
        });

        // The name is trimmed before the length and uniqueness checks, so " Farm " and "Farm"
        // collide.
        api.MapPost("/farms", async ([FromBody] FarmRequest req, AppDbContext db) =>
        {
            var name = (req.Name ?? "").Trim();
            if (name.Length == 0) return AuthExtensions.Bad("İşletme adı gerekli.");
            if (name.Length > 80) return AuthExtensions.Bad("İşletme adı en çok 80 karakter olabilir.");

            // Aynı işletme adı kiracı başına eşsiz olmalı — boşluktan kaçamaz.
            if (await db.Farms.AnyAsync(f => f.Name == name))
                return AuthExtensions.Conflict("Bu adla bir işletme zaten var.");
            // The length limit applies after trimming. The stored value is upper-cased, and a
            // blank value is stored as null.
            if (req.HoldingNo?.Trim().Length > 30) return AuthExtensions.Bad("İşletme numarası en çok 30 karakter olabilir.");

            // The stored Campaign decides CampaignDue for every animal added later.
            var farm = new Farm
            {
                HoldingNo = string.IsNullOrWhiteSpace(req.HoldingNo) ? null : req.HoldingNo.Trim().ToUpperInvariant(),
                Name = name,
                Place = req.Place?.Trim() ?? "",
                OwnerName = req.OwnerName?.Trim() ?? "",
                Phone = string.IsNullOrWhiteSpace(req.Phone) ? null : req.Phone.Trim(),
                Campaign = req.Campaign?.Trim() ?? ""
            };
            db.Farms.Add(farm);
            db.Log("Ekleme", "İşletme", farm.Id, farm.Name + " eklendi");
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/farms/{farm.Id}", new { farm.Id, farm.Name });
        }).Requires("records.write");

        // Hayvan ekle — işletmenin toplu uygulaması varsa eklenen hayvan uygulama bekler.
        api.MapPost("/farms/{id:guid}/animals", async (Guid id, [FromBody] FarmAnimalRequest req, AppDbContext db) =>
        {
            // Animals are included so ApplyAnimal can check the tag against the whole herd.
            var farm = await db.Farms.Include(f => f.Animals).FirstOrDefaultAsync(f => f.Id == id);
            if (farm is null) return AuthExtensions.Missing("İşletme");
            // A new animal joins the pending set only when the farm currently has a non-empty
            // campaign.
            var animal = new FarmAnimal
            {
                TenantId = farm.TenantId, FarmId = farm.Id,
                CampaignDue = farm.Campaign.Length > 0
            };
            var error = ApplyAnimal(animal, req, farm.Animals);
            // The error type is chosen by substring. Changing the duplicate-tag wording in
            // ApplyAnimal would turn that conflict into a 400.
            if (error is not null)
                return error.Contains("zaten kayıtlı")
                    ? AuthExtensions.Conflict(error) : AuthExtensions.Bad(error);
            var tag = animal.EarTag;
            db.FarmAnimals.Add(animal);
            db.Log("Ekleme", "Sürü hayvanı", animal.Id, $"{farm.Name}: {tag}");
            await db.SaveChangesAsync();
            // The Location header points to the farm's URL, not the new animal's.
            return Results.Created($"/api/v1/farms/{farm.Id}", new { animal.Id, animal.EarTag });
        }).Requires("records.write");

        api.MapPatch("/farms/{id:guid}", async (Guid id, [FromBody] FarmRequest req, AppDbContext db) =>
        {
            var farm = await db.Farms.Include(f => f.Animals).FirstOrDefaultAsync(f => f.Id == id);
            if (farm is null) return AuthExtensions.Missing("İşletme");

            var name = (req.Name ?? "").Trim();
            if (name.Length == 0) return AuthExtensions.Bad("İşletme adı gerekli.");
            if (name.Length > 80) return AuthExtensions.Bad("İşletme adı en çok 80 karakter olabilir.");
            // The farm's own Id is excluded, so keeping the current name passes.
            if (await db.Farms.AnyAsync(f => f.Name == name && f.Id != id))
                return AuthExtensions.Conflict("Bu adla bir işletme zaten var.");
            // The HoldingNo rules match the create endpoint.
            if (req.HoldingNo?.Trim().Length > 30) return AuthExtensions.Bad("İşletme numarası en çok 30 karakter olabilir.");

            farm.HoldingNo = string.IsNullOrWhiteSpace(req.HoldingNo) ? null : req.HoldingNo.Trim().ToUpperInvariant();

            // Kampanya metni DEĞİŞİRSE kampanya yeniden başlamış sayılır —
            // sürüdeki hayvanlar yeniden kampanya takibine girer (CampaignDue
            // true). Aynı metin geri yazılırsa takip sıfırlanmaz.
            var campaign = req.Campaign?.Trim() ?? "";
            // farm.Campaign still holds the old text here; it is overwritten only after this
            // comparison. For example, "Vaccine A" to "vaccine a" is not a restart, but "Vaccine
            // A" to "Vaccine B" is.
            var restarted = campaign.Length > 0
                            && !string.Equals(campaign, farm.Campaign, StringComparison.OrdinalIgnoreCase);
            if (restarted)
            {
                // Yalnız arşivlenmemiş hayvanlar.
                foreach (var a in farm.Animals.Where(a => !a.IsArchived))
                {
                    a.CampaignDue = true;
                    // The previous application date is cleared so restarted animals no longer show
                    // as applied.
                    a.CampaignAppliedOn = null;
                }
            }
            // Clearing the campaign turns CampaignDue off for every animal, archived ones
            // included. CampaignAppliedOn is kept.
            if (campaign.Length == 0)
            {
                foreach (var a in farm.Animals) a.CampaignDue = false;
            }

            farm.Name = name;
            farm.Place = req.Place?.Trim() ?? "";
            farm.OwnerName = req.OwnerName?.Trim() ?? "";
            farm.Phone = string.IsNullOrWhiteSpace(req.Phone) ? null : req.Phone.Trim();
            // This assignment must stay after the restart check, or the comparison would always
            // see equal texts.
            farm.Campaign = campaign;
            db.Log("Güncelleme", "İşletme", farm.Id, farm.Name + " güncellendi" + (restarted ? " · yeni toplu uygulama: " + campaign : ""));
            await db.SaveChangesAsync();
            return Results.Ok(new { farm.Id, farm.Name, Restarted = restarted });
        }).Requires("records.write");

        api.MapDelete("/farms/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            var farm = await db.Farms.Include(f => f.Animals).FirstOrDefaultAsync(f => f.Id == id);
            if (farm is null) return AuthExtensions.Missing("İşletme");
            // Only live animals block archiving; archived animals stay attached to the archived
            // farm.
            var herdCount = farm.Animals.Count(a => !a.IsArchived);
            if (herdCount > 0)
                return AuthExtensions.Conflict(
                    $"{farm.Name} sürüsünde {herdCount} hayvan var; önce hayvanları sürüden çıkarın.");
            // This is a soft delete: the row is kept, and GET /farms filters it out.
            farm.IsArchived = true;
            db.Log("Silme", "İşletme", farm.Id, farm.Name + " kaldırıldı");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("records.write");

        // İstemci gördüğü Version'ı gönderirse, arada değişmiş kayıt
        // kaydedilirken eşzamanlılık çakışması olarak yakalanır.
        api.MapPatch("/farm-animals/{id:guid}", async (Guid id, [FromBody] FarmAnimalRequest req, AppDbContext db) =>
        {
            var animal = await db.FarmAnimals.FirstOrDefaultAsync(a => a.Id == id);
            // An archived animal is treated as not found, so it cannot be edited or removed twice.
            if (animal is null || animal.IsArchived) return AuthExtensions.Missing("Hayvan");

            // The herd includes archived animals and the animal itself; ApplyAnimal filters both
            // out.
            var herd = await db.FarmAnimals.Where(a => a.FarmId == animal.FarmId).ToListAsync();
            // Setting OriginalValue to the client's Version makes EF Core compare against it at
            // save time. If Version is a concurrency token, a stale value makes SaveChangesAsync
            // throw DbUpdateConcurrencyException. When Version is omitted, that comparison is
            // skipped.
            if (req.Version is { } v) db.Entry(animal).Property(a => a.Version).OriginalValue = v;
            // ApplyAnimal does not touch CampaignDue, CampaignAppliedOn or FarmId, so editing an
            // animal leaves its campaign state as it is.
            var error = ApplyAnimal(animal, req, herd);
            if (error is not null)
                return error.Contains("zaten kayıtlı")
                    ? AuthExtensions.Conflict(error) : AuthExtensions.Bad(error);
            db.Log("Güncelleme", "Sürü hayvanı", animal.Id, animal.EarTag + " güncellendi");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("records.write");

        // Sürüden çıkarma — hayvan arşivlenir (geçmiş silinmez), neden
        // zorunludur ve TarBIL çıkış kaydı düşülür.
        api.MapPost("/farm-animals/{id:guid}/remove", async (Guid id, [FromBody] RemoveRequest req, AppDbContext db) =>
        {
            var animal = await db.FarmAnimals.FirstOrDefaultAsync(a => a.Id == id);
            if (animal is null || animal.IsArchived) return AuthExtensions.Missing("Hayvan");
            // The reason is trimmed before the 1–120 character check.
            var reason = (req.Reason ?? "").Trim();
            if (reason.Length == 0) return AuthExtensions.Bad("Sürüden çıkarma nedenini yazın.");
            if (reason.Length > 120) return AuthExtensions.Bad("Neden en çok 120 karakter olabilir.");
            // Archiving frees the ear tag for reuse; see the uniqueness check in ApplyAnimal.
            animal.IsArchived = true;
            // Yanlış eklenen kaydın çıkarılması bir düzeltmedir — TarBIL
            // bildirimine düşmez, yalnız log'da kalır.
            if (!reason.Contains("yanlış", StringComparison.OrdinalIgnoreCase))
            {
                // The farm is loaded only when AddTarbilRemoval will run. Any reason containing
                // "yanlış", such as "yanlış kulak no", skips it, and only the log entry is
                // written.
                var farm = await db.Farms.FirstOrDefaultAsync(f => f.Id == animal.FarmId);
                db.AddTarbilRemoval(farm, animal, reason);
            }
            db.Log("Silme", "Sürü hayvanı", animal.Id, $"{animal.EarTag} sürüden çıkarıldı: {reason}");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("records.write");

        // Etikete toplu tedavi — işletmenin toplu uygulaması, seçilen ve
        // uygulama bekleyen hayvanlara işlenir ve BatchTreatment kaydıyla belgelenir.
        api.MapPost("/farms/{id:guid}/batch-treatments", async (Guid id, [FromBody] BatchRequest req,
            AppDbContext db, Infrastructure.ICurrentUser current) =>
        {
            var farm = await db.Farms.Include(f => f.Animals).FirstOrDefaultAsync(f => f.Id == id);
            if (farm is null) return AuthExtensions.Missing("İşletme");
            // Tags are matched with exact, case-sensitive equality, unlike the case-insensitive
            // uniqueness check. Selected animals that are not due are skipped without an error.
            // For example, tags A, B and C where B is already applied give targets A and C, and
            // applied = 2. A null EarTags array gives no targets and a 400.
            var targets = farm.Animals.Where(a =>
                !a.IsArchived && req.EarTags?.Contains(a.EarTag) == true && a.CampaignDue).ToList();
            if (targets.Count == 0)
                return AuthExtensions.Bad("Seçilen hayvanlar arasında uygulama bekleyen yok.");

            // One date is shared by each animal's CampaignAppliedOn and the batch's AppliedOn, so
            // they always match.
            var appliedOn = Ledger.Today;
            foreach (var a in targets)
            {
                a.CampaignDue = false;
                a.CampaignAppliedOn = appliedOn;
            }
            // Treatment copies the farm's campaign text at this moment, so later campaign changes
            // do not rewrite the batch history.
            var batch = new BatchTreatment
            {
                FarmId = id,
                Treatment = farm.Campaign,
                ProductName = req.ProductName?.Trim(),
                LotNo = req.LotNo?.Trim(),
                Dose = req.Dose?.Trim(),
                WithdrawalDays = req.WithdrawalDays,
                AppliedOn = appliedOn,
                VetUserId = current.UserId ?? Guid.Empty,
                VetName = current.UserName,
                EarTags = string.Join('|', targets.Select(a => a.EarTag)),
                AnimalCount = targets.Count
            };
            db.BatchTreatments.Add(batch);
            db.Log("Toplu uygulama", "İşletme", id, $"{farm.Name}: {targets.Count} hayvana {farm.Campaign}");
            await db.SaveChangesAsync();
            // The response lists only the tags actually treated, not everything that was
            // requested.
            return Results.Ok(new { batch.Id, applied = targets.Count, etiketler = targets.Select(a => a.EarTag) });
        }).Requires("clinical.write");
    }
}
