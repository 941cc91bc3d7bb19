/*
 * Imports spreadsheet rows into the database and serves the matching .xlsx templates: one pair of
 * endpoints handles a farm's herd, keyed by ear tag, and the other handles owners and their
 * patients. Both import endpoints buffer the upload, pass the bytes to TableReader.Read and take
 * the first non-blank row as the header. Each header cell is put through Norm and matched against
 * an alias table. Each data row is then either rejected into problems, or kept with some values
 * dropped or defaulted and a note in warnings. Without apply=true nothing is added to the context
 * and only counts plus a preview return; with it, entities and a log entry are added and saved in
 * one SaveChangesAsync call.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Api.Endpoints;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using static WELVOLIA.Api.AuthExtensions;

namespace WELVOLIA.Api;

/// <summary>Toplu Excel/CSV içe aktarma — sahip ve hasta listesi ile işletme sürüsü.
///
/// Başlık satırı, ilk dolu satırdır; sütun adları Türkçe/İngilizce eş anlamlılarla eşleşir,
/// tanınmayan sütunlar sonuçta listelenir. Sahipler ad + telefon ile, sürü hayvanları kulak
/// numarasıyla tanınır; zaten kayıtlı olanlar atlanır. <c>apply</c> verilmezse yalnız önizleme döner.
/// </summary>
public static class ImportEndpoints
{
    /// <summary>
    /// Used by Norm so that ToLower follows Turkish casing rules ('I' becomes 'ı', which Norm then
    /// folds to 'i'), and by ParseDate for its exact formats.
    /// </summary>
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Counts non-blank data rows, rejected ones included; the 5001st aborts the whole import
    /// before anything is saved.
    /// </summary>
    public const int MaxRows = 5000;
    /// <summary>
    /// 5,242,880 bytes, checked against the declared upload length before the file is buffered into
    /// memory.
    /// </summary>
    public const int MaxBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Key is what Get looks up, Header is the template and Recognized text, and Aliases are
    /// already in Norm form; a header matches only if its normalized text equals an alias exactly.
    /// The array order is the template column order, and FirstOrDefault makes an earlier entry win
    /// if two entries share an alias.
    /// </summary>
    static readonly (string Key, string Header, string[] Aliases)[] Columns =
    [
        ("owner", "Sahip Ad Soyad", ["sahipadsoyad", "sahip", "sahipadi", "sahibi", "musteri", "musteriadi", "musteriadsoyad", "adsoyad", "hastasahibi"]),
        ("phone", "Telefon", ["telefon", "tel", "cep", "ceptelefonu", "gsm", "telefonno", "sahiptelefonu"]),
        ("email", "E-posta", ["eposta", "email", "mail"]),
        ("address", "Adres", ["adres"]),
        ("nationalId", "T.C. Kimlik No", ["tckimlikno", "tc", "tckn", "tcno", "kimlikno"]),
        ("animal", "Hasta Adı", ["hastaadi", "hasta", "hayvan", "hayvanadi", "pet", "petadi", "hastaismi"]),
        ("species", "Tür", ["tur", "turu", "hayvanturu", "cins"]),
        ("breed", "Irk", ["irk", "irki"]),
        ("sex", "Cinsiyet", ["cinsiyet", "cinsiyeti"]),
        ("birth", "Doğum Tarihi", ["dogumtarihi", "dogum", "dtarihi"]),
        ("color", "Renk", ["renk", "rengi"]),
        ("neutered", "Kısırlaştırılmış", ["kisirlastirilmis", "kisir", "kisirlik"]),
        ("idNo", "Çip / Kimlik No", ["cipkimlikno", "cip", "cipno", "mikrocip", "mikrocipno", "kupeno", "kupe", "pasaportno"]),
        ("weight", "Kilo (kg)", ["kilokg", "kilo", "agirlik", "kg"]),
        ("note", "Not", ["not", "notlar", "aciklama"]),
    ];

    /// <summary>
    /// Same shape as Columns but for herd sheets. The bare alias "no" also maps to the ear tag, and
    /// "Beklenen Doğum" normalizes to "beklenendogum", which lands on calving rather than birth.
    /// </summary>
    static readonly (string Key, string Header, string[] Aliases)[] HerdColumns =
    [
        ("earTag", "Kulak No", ["kulakno", "kulaknumarasi", "kupeno", "kupe", "kupenumarasi", "kulakkupeno", "kulakkupe", "tanimlamano", "no"]),
        ("name", "Adı", ["adi", "ad", "isim", "hayvanadi"]),
        ("breed", "Irk", ["irk", "irki"]),
        ("group", "Grup", ["grup", "grubu", "durum", "verimdurumu"]),
        ("birth", "Doğum Tarihi", ["dogumtarihi", "dogum", "dtarihi"]),
        ("health", "Sağlık", ["saglik", "saglikdurumu"]),
        ("milk", "Günlük Süt (L)", ["gunluksutl", "gunluksut", "sut", "sutverimi", "sutl"]),
        ("calving", "Beklenen Doğum", ["beklenendogum", "tahminidogum", "beklenendogumtarihi", "dogumbeklenen"]),
    ];

    /// <summary>
    /// One accepted owner row from Parse: its text is trimmed and is "" when the column is absent,
    /// Species falls back to "Diğer", Sex is "Erkek", "Dişi" or "", and Birth and Weight are null
    /// when unreadable or out of range.
    /// </summary>
    sealed record Line(int Row, string Owner, string Phone, string Email, string Address, string NationalId, string Note,
        string Animal, string Species, string Breed, string Sex, DateOnly? Birth, string Color, bool Neutered, string IdNo, decimal? Weight);

    /// <summary>
    /// Rows includes rows later rejected into Problems. Warnings is the same list the owner
    /// endpoint keeps appending to, Unknown keeps the raw header texts, and Recognized keeps
    /// template headers in Columns order.
    /// </summary>
    sealed record Plan(int Rows, List<Line> Lines, List<object> Problems, List<object> Warnings, List<string> Unknown, List<string> Recognized);

    public static void MapImport(this RouteGroupBuilder api)
    {
        // Builds a workbook with an empty "Sürü" sheet and an "Örnek" sample sheet; every column
        // is text, so the dd.MM.yyyy dates and comma decimals reach ParseDate and the milk parsing
        // as typed.
        api.MapGet("/import/herd-template", () =>
        {
            var columns = HerdColumns.Select(c => (c.Header, Col.Text)).ToArray();
            return Results.File(Xlsx.Build(
            [
                new Sheet("Sürü", columns, []),
                new Sheet("Örnek", columns,
                [
                    ["TR34 000123", "Sarıkız", "Holstein", "Sağmal", "10.04.2021", "Sağlıklı", "28,5", ""],
                    ["TR34 000124", "", "Simental", "Gebe", "02.09.2020", "", "", "15.03.2027"],
                    ["TR34 000125", "", "Holstein", "Buzağı", "20.10.2026", "", "", ""],
                ]),
            ]), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "welvolia-suru-sablonu.xlsx");
        }).Requires("records.write");

        // Herd import for one farm. Ear tags already on the farm, or repeated earlier in the file,
        // are counted as skipped instead of being inserted.
        api.MapPost("/farms/{id:guid}/animals/import", async (Guid id, IFormFile file, bool? apply, AppDbContext db) =>
        {
            // Animals are loaded with the farm so existing ear tags can be checked in memory; the
            // farm is looked up before the file is checked.
            var farm = await db.Farms.Include(f => f.Animals).FirstOrDefaultAsync(f => f.Id == id);
            if (farm is null) return Missing("İşletme");
            if (file is null || file.Length == 0) return Bad("Bir dosya seçin.");
            if (file.Length > MaxBytes) return Bad("Dosya 5 MB'den büyük olamaz.");

            byte[] bytes;
            using (var buffer = new MemoryStream())
            {
                // The whole upload is copied to a byte array because TableReader.Read takes the
                // bytes together with the file name.
                await file.CopyToAsync(buffer);
                bytes = buffer.ToArray();
            }

            List<string[]> table;
            try
            {
                table = TableReader.Read(bytes, file.FileName);
            }
            catch (InvalidDataException ex)
            {
                return Bad(ex.Message);
            }
            catch (Exception ex) when (ex is XmlException or IOException or InvalidOperationException)
            {
                return Bad("Dosya okunamadı. Excel (.xlsx) ya da CSV dosyası yükleyin.");
            }

            // Leading blank rows are skipped; row numbers reported later are i + 1, so they stay
            // 1-based positions in the table, not counts after the header.
            var headerIndex = table.FindIndex(r => r.Any(c => c.Length > 0));
            if (headerIndex < 0) return Bad("Dosya boş.");

            var map = new Dictionary<string, int>();
            var unknown = new List<string>();
            var header = table[headerIndex];
            // Maps each recognized key to a column index, for example "Küpe No" → "kupeno" →
            // earTag. TryAdd keeps the leftmost column when two headers map to one key, and
            // unmatched non-blank headers are reported with their original text.
            for (var col = 0; col < header.Length; col++)
            {
                var title = Norm(header[col]);
                if (title.Length == 0) continue;
                var match = HerdColumns.FirstOrDefault(c => c.Aliases.Contains(title));
                if (match.Key is null) unknown.Add(header[col]);
                else map.TryAdd(match.Key, col);
            }
            if (!map.ContainsKey("earTag"))
                return Bad("“Kulak No” sütunu bulunamadı. İlk satır sütun başlıkları olmalı; şablonu indirip onu doldurabilirsiniz.");

            // The date that bounds birth and calving values is UtcNow shifted by Seed.Istanbul.
            var today = DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);
            // Tags are compared upper-cased; archived animals are left out, so their tags can be
            // imported again. Tags from accepted rows are added to this same set, so "tr34 000123"
            // after "TR34 000123" in one file is skipped.
            var tags = farm.Animals.Where(a => !a.IsArchived).Select(a => a.EarTag.ToUpperInvariant()).ToHashSet();
            var problems = new List<object>();
            var warnings = new List<object>();
            var preview = new List<object>();
            int rows = 0, added = 0, skipped = 0;

            for (var i = headerIndex + 1; i < table.Count; i++)
            {
                var cells = table[i];
                // Fully blank rows are ignored and do not count toward Rows or MaxRows.
                if (cells.All(c => c.Length == 0)) continue;
                rows++;
                var rowNo = i + 1;
                // Returning here happens before SaveChangesAsync, so even with apply nothing from
                // the file is saved.
                if (rows > MaxRows) return Bad($"Dosyada {MaxRows} satırdan fazla kayıt var. Dosyayı bölerek yükleyin.");

                // Returns "" both for unmapped keys and for rows shorter than the header.
                string Get(string key) => map.TryGetValue(key, out var ix) && ix < cells.Length ? cells[ix].Trim() : "";

                var tag = Get("earTag");
                if (tag.Length == 0)
                {
                    problems.Add(new { Row = rowNo, Message = "Kulak numarası boş; satır aktarılmadı." });
                    continue;
                }
                // Length and emptiness are checked before the tag enters the set, so a rejected
                // row does not make a later valid row with that tag count as skipped.
                if (tag.Length > 30)
                {
                    problems.Add(new { Row = rowNo, Message = "Kulak numarası 30 karakterden uzun; satır aktarılmadı." });
                    continue;
                }
                if (!tags.Add(tag.ToUpperInvariant()))
                {
                    skipped++;
                    if (preview.Count < 12)
                        preview.Add(new { Row = rowNo, EarTag = tag, Name = Get("name"), Group = "", Outcome = "Zaten kayıtlı, atlandı" });
                    continue;
                }

                // Both sides go through Norm, so case and Turkish letters do not matter. A blank
                // or unmatched cell falls back to Groups[0], with a warning only when the cell had
                // text.
                var group = FarmEndpoints.Groups.FirstOrDefault(g => Norm(g) == Norm(Get("group"))) ?? "";
                if (group.Length == 0)
                {
                    if (Get("group").Length > 0)
                        warnings.Add(new { Row = rowNo, Message = $"Grup tanınmadı (“{Get("group")}”); “{FarmEndpoints.Groups[0]}” olarak kaydedilir." });
                    group = FarmEndpoints.Groups[0];
                }

                // Same matching and fallback as the group, using HealthStates and its first entry.
                var health = FarmEndpoints.HealthStates.FirstOrDefault(h => Norm(h) == Norm(Get("health"))) ?? "";
                if (health.Length == 0)
                {
                    if (Get("health").Length > 0)
                        warnings.Add(new { Row = rowNo, Message = $"Sağlık durumu tanınmadı (“{Get("health")}”); “{FarmEndpoints.HealthStates[0]}” olarak kaydedilir." });
                    health = FarmEndpoints.HealthStates[0];
                }

                // A number in ParseDate's serial range is read as an Excel day count, for example
                // 45000 becomes 15.03.2023. Readable dates before 1990 or after today are then
                // dropped with their own warning.
                var birth = ParseDate(Get("birth"), out var badBirth);
                if (badBirth)
                    warnings.Add(new { Row = rowNo, Message = "Doğum tarihi okunamadı (“" + Get("birth") + "”); boş bırakıldı." });
                if (birth is { } born && (born.Year < 1990 || born > today))
                {
                    warnings.Add(new { Row = rowNo, Message = $"Doğum tarihi geçersiz görünüyor ({born:dd.MM.yyyy}); boş bırakıldı." });
                    birth = null;
                }

                var calving = ParseDate(Get("calving"), out var badCalving);
                if (badCalving)
                    warnings.Add(new { Row = rowNo, Message = "Beklenen doğum tarihi okunamadı (“" + Get("calving") + "”); boş bırakıldı." });
                // A calving date up to 30 days in the past is kept; anything older is cleared with
                // a warning.
                if (calving is { } due && due < today.AddDays(-30))
                {
                    warnings.Add(new { Row = rowNo, Message = $"Beklenen doğum tarihi geçmişte ({due:dd.MM.yyyy}); boş bırakıldı." });
                    calving = null;
                }

                decimal? milk = null;
                // "lt" is stripped before "l" so that "28 lt" does not leave a stray 't'; "28,5 L"
                // becomes "28.5". Accepted values lie in (0, 120] and are rounded to one decimal,
                // so 28.46 becomes 28.5.
                var milkText = Get("milk").Replace("lt", "", StringComparison.OrdinalIgnoreCase).Replace("l", "", StringComparison.OrdinalIgnoreCase).Trim().Replace(',', '.');
                if (milkText.Length > 0)
                {
                    if (decimal.TryParse(milkText, NumberStyles.Float, CultureInfo.InvariantCulture, out var litres) && litres > 0 && litres <= 120)
                        milk = Math.Round(litres, 1);
                    else
                        warnings.Add(new { Row = rowNo, Message = "Günlük süt okunamadı (“" + Get("milk") + "”); boş bırakıldı." });
                }

                // Counted in preview mode too, so the response shows what apply would insert.
                added++;
                // New and skipped rows share the 12-entry preview cap, in file order.
                if (preview.Count < 12)
                    preview.Add(new { Row = rowNo, EarTag = tag, Name = Get("name"), Group = group, Outcome = "Yeni hayvan" });

                // The name is cut to 60 characters or stored as null when blank, Breed is stored
                // even when empty, and CampaignDue follows whether the farm has a non-empty
                // Campaign.
                if (apply ?? false)
                {
                    var name = Get("name");
                    db.FarmAnimals.Add(new FarmAnimal
                    {
                        TenantId = farm.TenantId,
                        FarmId = farm.Id,
                        EarTag = tag,
                        Name = name is { Length: > 0 } ? (name.Length > 60 ? name[..60] : name) : null,
                        Breed = Get("breed"),
                        Group = group,
                        Health = health,
                        BirthDate = birth,
                        DailyMilkLitres = milk,
                        ExpectedCalvingOn = calving,
                        CampaignDue = farm.Campaign.Length > 0,
                    });
                }
            }

            // The log entry and all added animals are written in the one SaveChangesAsync call.
            if (apply ?? false)
            {
                db.Log("İçe aktarma", "Sürü", farm.Id, $"{farm.Name} · {file.FileName}: {added} hayvan eklendi, {skipped} atlandı, {problems.Count} satır hatalı");
                await db.SaveChangesAsync();
            }

            // Problems and warnings are cut to 100 entries each, while the counts give the full
            // totals; NothingToDo means no row would add an animal.
            return Results.Ok(new
            {
                Applied = apply ?? false,
                File = file.FileName,
                Farm = farm.Name,
                Rows = rows,
                Added = added,
                Skipped = skipped,
                Problems = problems.Take(100),
                ProblemCount = problems.Count,
                Warnings = warnings.Take(100),
                WarningCount = warnings.Count,
                Recognized = HerdColumns.Where(c => map.ContainsKey(c.Key)).Select(c => c.Header),
                UnknownColumns = unknown,
                Preview = preview,
                NothingToDo = added == 0,
            });
        }).Requires("records.write").DisableAntiforgery();

        // The third sample row shows an owner with blank patient columns, which Parse accepts as
        // an owner-only row.
        api.MapGet("/import/template", () =>
        {
            var columns = Columns.Select(c => (c.Header, Col.Text)).ToArray();
            return Results.File(Xlsx.Build(
            [
                new Sheet("Sahipler ve Hastalar", columns, []),
                new Sheet("Örnek", columns,
                [
                    ["Ayşe Demir", "0532 000 00 00", "ayse@ornek.example", "Örnek Mah. 1. Sok. No: 2", "", "Luna", "Kedi", "Tekir", "Dişi", "15.03.2021", "Gri", "Evet", "900000000000001", "4,2", "Tavuğa alerjisi var"],
                    ["Ayşe Demir", "0532 000 00 00", "", "", "", "Zeytin", "Köpek", "Golden Retriever", "Erkek", "01.09.2019", "Sarı", "Hayır", "", "31", ""],
                    ["Mehmet Kaya", "0555 000 00 00", "", "", "", "", "", "", "", "", "", "", "", "", "Hastası olmayan sahip: hasta sütunları boş bırakılır"],
                ]),
            ]), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "welvolia-aktarim-sablonu.xlsx");
        }).Requires("settings.manage");

        // Owner and patient import. Owners are matched by normalized name plus the last ten phone
        // digits, and patients by normalized name under that owner.
        api.MapPost("/import/owners-animals", async (IFormFile file, bool? apply, AppDbContext db, ICurrentUser current) =>
        {
            if (file is null || file.Length == 0) return Bad("Bir dosya seçin.");
            if (file.Length > MaxBytes) return Bad("Dosya 5 MB'den büyük olamaz.");

            byte[] bytes;
            using (var buffer = new MemoryStream())
            {
                await file.CopyToAsync(buffer);
                bytes = buffer.ToArray();
            }

            Plan plan;
            try
            {
                // Parse raises InvalidDataException for an empty sheet, a missing owner column or
                // too many rows, and those messages reach the client through the first catch.
                plan = Parse(TableReader.Read(bytes, file.FileName));
            }
            catch (InvalidDataException ex)
            {
                return Bad(ex.Message);
            }
            catch (Exception ex) when (ex is XmlException or IOException or InvalidOperationException)
            {
                return Bad("Dosya okunamadı. Excel (.xlsx) ya da CSV dosyası yükleyin.");
            }

            // Every owner the query returns is loaded with its animals. TryAdd keeps the first
            // owner when two existing owners share one key.
            var owners = await db.Owners.Include(o => o.Animals).ToListAsync();
            var existing = new Dictionary<string, Owner>();
            foreach (var o in owners)
                existing.TryAdd(OwnerKey(o.FullName, o.Phone), o);
            // Built only from existing owners with at least ten phone digits, keeping the first
            // owner's name per phone; it is used only to warn when a new owner shares a phone with
            // someone else.
            var phoneOwners = owners
                .Where(o => PhoneKey(o.Phone).Length >= 10)
                .GroupBy(o => PhoneKey(o.Phone))
                .ToDictionary(g => g.Key, g => g.First().FullName);

            // Owners new to this import, keyed like existing ones, so later rows with the same
            // name and phone reuse one new Owner.
            var created = new Dictionary<string, Owner>();
            // Owner key plus normalized patient name, so a patient repeated in the file is
            // inserted once.
            var seenAnimals = new HashSet<string>();
            var warnings = plan.Warnings;
            int ownersNew = 0, ownersMatched = 0, animalsNew = 0, animalsSkipped = 0;
            // Makes ownersMatched count each existing owner once, however many rows refer to it.
            var matched = new HashSet<Guid>();
            var preview = new List<object>();
            string[] tones = ["teal", "indigo", "emerald", "amber", "coral", "violet"];
            var today = DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);

            foreach (var line in plan.Lines)
            {
                var key = OwnerKey(line.Owner, line.Phone);
                var isNew = false;
                // Existing owners are checked before ones created in this run. Two rows with "Ayşe
                // Demir" and "0532 000 00 00" give "Yeni sahip" and then "Aynı yeni sahip".
                if (!existing.TryGetValue(key, out var owner) && !created.TryGetValue(key, out owner))
                {
                    owner = new Owner
                    {
                        FullName = line.Owner,
                        Phone = line.Phone,
                        Email = line.Email.Length > 0 ? line.Email : null,
                        Address = line.Address.Length > 0 ? line.Address : null,
                        NationalId = line.NationalId.Length > 0 ? line.NationalId : null,
                        Notes = line.Animal.Length == 0 && line.Note.Length > 0 ? line.Note : null,
                    };
                    created[key] = owner;
                    ownersNew++;
                    isNew = true;
                    var phone = PhoneKey(line.Phone);
                    if (phone.Length >= 10 && phoneOwners.TryGetValue(phone, out var other))
                        warnings.Add(new { Row = line.Row, Message = $"Bu telefon “{other}” adına da kayıtlı; “{line.Owner}” ayrı bir sahip olarak açılır." });
                    // In preview mode the Owner object is still built and reused for later rows,
                    // but it is never added to the context.
                    if (apply ?? false) db.Owners.Add(owner);
                }
                else if (existing.ContainsKey(key) && matched.Add(owner.Id))
                {
                    ownersMatched++;
                }

                var status = isNew ? "Yeni sahip" : existing.ContainsKey(key) ? "Kayıtlı sahip" : "Aynı yeni sahip";

                if (line.Animal.Length > 0)
                {
                    var animalKey = key + "|" + Norm(line.Animal);
                    // Skipped when this owner key and patient name were already seen in the file,
                    // or when the owner already has a non-archived animal whose normalized name
                    // matches.
                    if (!seenAnimals.Add(animalKey) || owner.Animals.Any(a => !a.IsArchived && Norm(a.Name) == Norm(line.Animal)))
                    {
                        animalsSkipped++;
                        status += " · hasta zaten kayıtlı, atlandı";
                    }
                    else
                    {
                        animalsNew++;
                        status += " · yeni hasta";
                        if (apply ?? false)
                        {
                            var animal = new Animal
                            {
                                BranchId = current.BranchId ?? Guid.Empty,
                                OwnerId = owner.Id,
                                Name = line.Animal,
                                Species = line.Species,
                                Breed = line.Breed.Length > 0 ? line.Breed : null,
                                Sex = line.Sex,
                                Color = line.Color.Length > 0 ? line.Color : null,
                                Neutered = line.Neutered,
                                BirthDate = line.Birth,
                                IdentifierNo = line.IdNo.Length > 0 ? line.IdNo : null,
                                WeightKg = line.Weight,
                                Alert = line.Note.Length > 0 ? (line.Note.Length > 200 ? line.Note[..200] : line.Note) : null,
                                Status = "Yeni kayıt",
                                Tone = tones[Random.Shared.Next(tones.Length)],
                            };
                            db.Animals.Add(animal);
                            // A weight from the row is also stored as a WeightRecord measured on
                            // today's date.
                            if (line.Weight is decimal kg)
                                db.Weights.Add(new WeightRecord { AnimalId = animal.Id, MeasuredOn = today, WeightKg = kg });
                        }
                    }
                }

                if (preview.Count < 12)
                    preview.Add(new { Row = line.Row, Owner = line.Owner, Phone = line.Phone, Animal = line.Animal, Species = line.Animal.Length > 0 ? line.Species : "", Outcome = status });
            }

            if (apply ?? false)
            {
                // The log entry has no farm id, so "-" is passed instead.
                db.Log("İçe aktarma", "Veri", "-", $"{file.FileName}: {ownersNew} yeni sahip, {animalsNew} yeni hasta, {animalsSkipped} hasta atlandı, {plan.Problems.Count} satır hatalı");
                await db.SaveChangesAsync();
            }

            return Results.Ok(new
            {
                Applied = apply ?? false,
                File = file.FileName,
                Rows = plan.Rows,
                OwnersNew = ownersNew,
                OwnersMatched = ownersMatched,
                AnimalsNew = animalsNew,
                AnimalsSkipped = animalsSkipped,
                Problems = plan.Problems.Take(100),
                ProblemCount = plan.Problems.Count,
                Warnings = warnings.Take(100),
                WarningCount = warnings.Count,
                Recognized = plan.Recognized,
                UnknownColumns = plan.Unknown,
                Preview = preview,
                NothingToDo = ownersNew + animalsNew == 0,
            });
        }).Requires("settings.manage").DisableAntiforgery();
    }

    /// <summary>
    /// Lowercases with Turkish rules, folds ç ğ ı ö ş ü â î û to ASCII and keeps only a–z and 0–9;
    /// other letters such as 'é' are dropped. "T.C. Kimlik No" becomes "tckimlikno" and "Kilo (kg)"
    /// becomes "kilokg".
    /// </summary>
    static string Norm(string text)
    {
        var sb = new StringBuilder();
        foreach (var ch in text.ToLower(Tr))
        {
            var c = ch switch
            {
                'ç' => 'c',
                'ğ' => 'g',
                'ı' => 'i',
                'ö' => 'o',
                'ş' => 's',
                'ü' => 'u',
                'â' => 'a',
                'î' => 'i',
                'û' => 'u',
                _ => ch,
            };
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps only digits and then the last ten of them: "+90 532 000 00 00" and "0532 000 00 00"
    /// both give "5320000000", while shorter inputs are returned whole.
    /// </summary>
    static string PhoneKey(string phone)
    {
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        return digits.Length < 10 ? digits : digits.Substring(digits.Length - 10);
    }

    /// <summary>
    /// "Ayşe Demir" with "0532 000 00 00" gives "aysedemir|5320000000"; owners without a phone all
    /// share the "|" suffix with an empty digit part.
    /// </summary>
    static string OwnerKey(string name, string phone) => Norm(name) + "|" + PhoneKey(phone);

    /// <summary>
    /// Empty text gives null with bad left false. A number strictly between 3000 and 80000 is
    /// treated as an OLE Automation day serial, and other text must match one of the exact formats
    /// under Turkish culture. Anything else, such as "2021", which parses as a number but is too
    /// small to be a serial, sets bad.
    /// </summary>
    static DateOnly? ParseDate(string text, out bool bad)
    {
        bad = false;
        if (text.Length == 0) return null;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial > 3000 && serial < 80000)
            return DateOnly.FromDateTime(DateTime.FromOADate(serial));
        string[] formats = ["d.M.yyyy", "dd.MM.yyyy", "d/M/yyyy", "dd/MM/yyyy", "d-M-yyyy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "d.M.yyyy HH:mm", "d.M.yyyy HH:mm:ss"];
        if (DateTime.TryParseExact(text, formats, Tr, DateTimeStyles.None, out var parsed))
            return DateOnly.FromDateTime(parsed);
        bad = true;
        return null;
    }

    /// <summary>
    /// Mirrors the herd endpoint's header logic with the owner column table, and signals fatal
    /// cases by throwing instead of returning a result.
    /// </summary>
    static Plan Parse(List<string[]> table)
    {
        var headerIndex = table.FindIndex(r => r.Any(c => c.Length > 0));
        if (headerIndex < 0) throw new InvalidDataException("Dosya boş.");

        var header = table[headerIndex];
        var map = new Dictionary<string, int>();
        var unknown = new List<string>();
        for (var col = 0; col < header.Length; col++)
        {
            var name = Norm(header[col]);
            if (name.Length == 0) continue;
            var match = Columns.FirstOrDefault(c => c.Aliases.Contains(name));
            if (match.Key is null) unknown.Add(header[col]);
            else map.TryAdd(match.Key, col);
        }
        if (!map.ContainsKey("owner"))
            throw new InvalidDataException("“Sahip Ad Soyad” sütunu bulunamadı. İlk satır sütun başlıkları olmalı; şablonu indirip onu doldurabilirsiniz.");

        var lines = new List<Line>();
        var problems = new List<object>();
        var warnings = new List<object>();
        var rows = 0;
        for (var i = headerIndex + 1; i < table.Count; i++)
        {
            var cells = table[i];
            if (cells.All(c => c.Length == 0)) continue;
            rows++;
            var rowNo = i + 1;
            if (rows > MaxRows) throw new InvalidDataException($"Dosyada {MaxRows} satırdan fazla kayıt var. Dosyayı bölerek yükleyin.");

            string Get(string key) => map.TryGetValue(key, out var ix) && ix < cells.Length ? cells[ix].Trim() : "";

            var owner = Get("owner");
            var animal = Get("animal");
            if (owner.Length == 0)
            {
                problems.Add(new { Row = rowNo, Message = "Sahip adı boş; satır aktarılmadı." });
                continue;
            }
            // Limits are 120 characters for the owner name and 80 for the patient name; a longer
            // value rejects the whole row.
            if (owner.Length > 120 || animal.Length > 80)
            {
                problems.Add(new { Row = rowNo, Message = "Ad çok uzun; satır aktarılmadı." });
                continue;
            }

            var birth = ParseDate(Get("birth"), out var badBirth);
            if (badBirth)
                warnings.Add(new { Row = rowNo, Message = "Doğum tarihi okunamadı (“" + Get("birth") + "”); boş bırakıldı." });
            // Accepts birth dates from 1980 through tomorrow by UTC date, one day of slack.
            if (birth is { } born && (born.Year < 1980 || born > DateOnly.FromDateTime(DateTime.UtcNow.AddDays(1))))
            {
                warnings.Add(new { Row = rowNo, Message = $"Doğum tarihi geçersiz görünüyor ({born:dd.MM.yyyy}); boş bırakıldı." });
                birth = null;
            }

            decimal? weight = null;
            // Only "kg" is stripped; values must lie strictly between 0 and 2000 and are rounded
            // to two decimals.
            var weightText = Get("weight").Replace("kg", "", StringComparison.OrdinalIgnoreCase).Trim().Replace(',', '.');
            if (weightText.Length > 0)
            {
                if (decimal.TryParse(weightText, NumberStyles.Float, CultureInfo.InvariantCulture, out var kg) && kg > 0 && kg < 2000)
                    weight = Math.Round(kg, 2);
                else
                    warnings.Add(new { Row = rowNo, Message = "Kilo okunamadı (“" + Get("weight") + "”); boş bırakıldı." });
            }

            var phone = Get("phone");
            // A blank phone only warns; the owner is still imported, keyed by name alone.
            if (phone.Length == 0)
                warnings.Add(new { Row = rowNo, Message = "Telefon boş; sahip telefonsuz kaydedilir (ileti gönderilemez)." });

            // Single letters map too: "E" or "M" gives "Erkek" and "D", "F" or "K" gives "Dişi";
            // anything else, including blank, leaves the sex empty.
            var sex = Norm(Get("sex")) switch
            {
                "erkek" or "male" or "e" or "m" => "Erkek",
                "disi" or "female" or "d" or "f" or "k" => "Dişi",
                _ => "",
            };
            // Only the listed tokens mean neutered; a blank or any other value is stored as false.
            var neutered = Norm(Get("neutered")) switch
            {
                "evet" or "true" or "var" or "kisir" or "1" or "e" or "x" => true,
                _ => false,
            };

            var species = Get("species");
            lines.Add(new Line(rowNo, owner, phone, Get("email"), Get("address"), Get("nationalId"), Get("note"), animal,
                species is { Length: > 0 } ? species : "Diğer", Get("breed"), sex, birth, Get("color"), neutered, Get("idNo"), weight));
        }

        // Recognized lists template headers in Columns order, not in the order they appear in the
        // file.
        return new Plan(rows, lines, problems, warnings, unknown,
            Columns.Where(c => map.ContainsKey(c.Key)).Select(c => c.Header).ToList());
    }
}
