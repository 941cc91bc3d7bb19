/*
 * Serves the clinical part of the API as minimal-API routes: starting, autosaving and completing
 * an animal's examination, and recording, listing and planning vaccinations. Each examination
 * route loads the exam with its findings, prescription, services, animal and owner through Load,
 * then turns it into a response with Shape, which adds species reference ranges and allergy
 * warnings. Starting moves the animal and any linked appointment into examination status.
 * Completing stamps the exam, updates the animal's visit, status and weight, and can open an
 * invoice from the service lines. Applying a vaccine marks a pending record as given and can queue
 * the next dose.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using static WELVOLIA.Api.AuthExtensions;

namespace WELVOLIA.Api.Endpoints;

public static class ClinicalEndpoints
{
    /// <summary>
    /// Today's date is taken from UTC shifted by the Seed.Istanbul offset, so the day boundary
    /// follows that offset rather than the server's local clock.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow.Add(WELVOLIA.Infrastructure.Seed.Istanbul));

    // Türe göre yaygın referans aralıkları (karar destek)
    private static object Ranges(string species) => species switch
    {
        "Köpek" => new { temperature = new[] { 37.5, 39.2 }, pulse = new[] { 60, 140 }, respiration = new[] { 10, 30 }, refillSec = new[] { 1, 2 } },
        "Büyükbaş" => new { temperature = new[] { 38.0, 39.3 }, pulse = new[] { 48, 84 }, respiration = new[] { 26, 50 }, refillSec = new[] { 1, 2 } },
        _ => new { temperature = new[] { 38.0, 39.2 }, pulse = new[] { 140, 220 }, respiration = new[] { 20, 30 }, refillSec = new[] { 1, 2 } },
    };

    // Hastada kayıtlı bir alerjiyle çelişen reçete kalemlerini bulur
    private static IEnumerable<object> AllergyWarnings(Animal animal, IEnumerable<PrescriptionItem> items)
    {
        // With no alert text there is nothing to match, so no prescription line can raise a
        // warning.
        if (string.IsNullOrWhiteSpace(animal.Alert))
            return Array.Empty<object>();
        // A warning is raised when a line's drug group occurs anywhere in the alert text, ignoring
        // case. For example, alert "Penisilin alerjisi" and group "penisilin" match. The result is
        // lazy and is only evaluated when the response is serialized.
        return items
            .Where(i => !string.IsNullOrWhiteSpace(i.DrugGroup)
                        && animal.Alert.Contains(i.DrugGroup!, StringComparison.CurrentCultureIgnoreCase))
            .Select(i => new { name = i.Name, message = $"Dikkat: hastada “{animal.Alert}” kayıtlı. {i.Name}, {i.DrugGroup} grubundadır." });
    }

    /// <summary>
    /// Builds the response body for one examination from the exam and the animal passed in.
    /// Symptoms and diagnoses are stored as '|'-joined strings and split back into arrays here,
    /// with empty entries dropped, so "" becomes an empty array.
    /// </summary>
    private static object Shape(Examination e, Animal a) => new
    {
        id = e.Id,
        version = e.Version,
        startedAt = e.StartedAtUtc,
        completedAt = e.CompletedAtUtc,
        isCompleted = e.IsCompleted,
        vetName = e.VetName,
        complaint = e.Complaint,
        symptoms = e.Symptoms.Split('|', StringSplitOptions.RemoveEmptyEntries),
        symptomDuration = e.SymptomDuration,
        temperatureC = e.TemperatureC,
        pulsePerMin = e.PulsePerMin,
        respirationPerMin = e.RespirationPerMin,
        capillaryRefillSec = e.CapillaryRefillSec,
        weightKg = e.WeightKg,
        bodyConditionScore = e.BodyConditionScore,
        diagnoses = e.Diagnoses.Split('|', StringSplitOptions.RemoveEmptyEntries),
        diagnosisCertainty = e.DiagnosisCertainty,
        notes = e.Notes,
        followUpOn = e.FollowUpOn,
        invoiceId = e.InvoiceId,
        findings = Systems.Select(s =>
        {
            // The findings list always follows the fixed Systems order and has one entry per
            // system. A system with no saved finding gets an empty status; if a system has
            // duplicates, the first one wins.
            var f = e.Findings.FirstOrDefault(f => f.System == s);
            return new { system = s, status = f is null ? "" : (f.Normal ? "normal" : "anormal"), note = f?.Note };
        }),
        prescription = e.Prescription.Select(p => new { productId = p.ProductId, name = p.Name, dose = p.Dose, duration = p.Duration, drugGroup = p.DrugGroup }),
        services = e.Services.Select(s => new { productId = s.ProductId, name = s.Name, price = s.Price }),
        allergyWarnings = AllergyWarnings(a, e.Prescription),
        ranges = Ranges(a.Species),
        animal = new { id = a.Id, name = a.Name, species = a.Species, breed = a.Breed, sex = a.Sex, birthDate = a.BirthDate, weightKg = a.WeightKg, alert = a.Alert, photoKey = a.PhotoKey, tone = a.Tone, owner = a.Owner?.FullName },
    };

    /// <summary>
    /// This list fixes both the order of findings in responses and the only system names the
    /// autosave accepts.
    /// </summary>
    private static readonly string[] Systems =
    {
        "Genel durum", "Deri ve tüy", "Göz", "Kulak", "Ağız ve diş",
        "Solunum sistemi", "Dolaşım sistemi", "Sindirim sistemi", "Kas-iskelet", "Sinir sistemi"
    };

    /// <summary>
    /// Loads an examination with every navigation Shape reads, including the owner. It returns null
    /// when the id is unknown.
    /// </summary>
    private static Task<Examination?> Load(AppDbContext db, Guid id) =>
        db.Examinations
            .Include(e => e.Findings).Include(e => e.Prescription).Include(e => e.Services)
            .Include(e => e.Animal).ThenInclude(a => a.Owner)
            .FirstOrDefaultAsync(e => e.Id == id);

    /// <summary>Reçete / hizmet satırı.</summary>
    public sealed record RxDto(Guid? ProductId, string Name, string? Dose, string? Duration, string? DrugGroup);
    /// <summary>
    /// Price is taken as sent; the autosave drops lines with a negative price.
    /// </summary>
    public sealed record ServiceDto(Guid? ProductId, string Name, decimal Price);

    /// <summary>Muayeneyi başlat — hasta profilindeki “Muayene et” ile.</summary>
    public sealed record StartRequest(Guid? AppointmentId);

    /// <summary>Muayene formu — çalışılırken otomatik kaydedilir (PUT).</summary>
    public sealed record FindingDto(string System, bool Normal, string? Note);
    /// <summary>
    /// Version is optional; when given, the autosave checks against it so it can tell whether the
    /// row changed since the client read it.
    /// </summary>
    public sealed record ExamRequest(
        string? Complaint, string[]? Symptoms, string? SymptomDuration,
        decimal? TemperatureC, int? PulsePerMin, int? RespirationPerMin, decimal? CapillaryRefillSec,
        decimal? WeightKg, int? BodyConditionScore,
        string[]? Diagnoses, string? DiagnosisCertainty, string? Notes, DateOnly? FollowUpOn,
        FindingDto[]? Findings, RxDto[]? Prescription, ServiceDto[]? Services,
        long? Version);

    /// <summary>Aşı uygulamayı kaydet.</summary>
    public sealed record VaccinationRequest(
        string VaccineName, DateOnly? AppliedOn, string? LotNo, Guid? ProductId,
        string? Notes, DateOnly? NextDueOn);

    /// <summary>
    /// Registers the clinical routes on the given group. The paths are relative to that group, and
    /// the write routes require the "clinical.write" permission.
    /// </summary>
    public static void MapClinical(this RouteGroupBuilder api)
    {
        // ---- Muayeneyi başlat (zaten açıksa mevcudu döndür) -------------------
        api.MapPost("/animals/{animalId:guid}/examinations", async (Guid animalId, StartRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // The owner is loaded because Shape puts the owner's name in the response.
            var animal = await db.Animals.Include(a => a.Owner).FirstOrDefaultAsync(a => a.Id == animalId);
            if (animal is null) return Missing("Hasta");
            // Projecting only the Id makes FirstOrDefault return Guid.Empty when no uncompleted
            // exam exists; the check below relies on this.
            var open = await db.Examinations.Where(e => e.AnimalId == animalId && e.CompletedAtUtc == null).Select(e => e.Id).FirstOrDefaultAsync();
            if (open != Guid.Empty)
            {
                var existing = await Load(db, open);
                // A second start for the same animal returns the exam that is already open instead
                // of creating another one.
                return Results.Ok(Shape(existing!, animal));
            }

            // With no branch or user in the current context, BranchId and VetUserId fall back to
            // Guid.Empty. The exam's weight starts from the animal's last known weight.
            var exam = new Examination
            {
                BranchId = current.BranchId ?? Guid.Empty,
                AnimalId = animalId,
                VetUserId = current.UserId ?? Guid.Empty,
                VetName = current.UserName,
                AppointmentId = req?.AppointmentId,
                WeightKg = animal.WeightKg,
            };
            // Muayene ücreti varsa otomatik hizmet satırı olarak eklenir.
            var consult = await db.Products.FirstOrDefaultAsync(p => p.IsService && p.Name == "Muayene");
            // The consultation fee is added only if a service product named "Muayene" exists. Its
            // sale price is copied at this point, so later price changes do not affect this exam.
            if (consult is not null)
                exam.Services.Add(new ExamService { ProductId = consult.Id, Name = consult.Name, Price = consult.SalePrice });
            db.Examinations.Add(exam);
            animal.Status = "Muayenede";

            // An appointment id that matches nothing is ignored, and the exam is still created.
            if (req?.AppointmentId is { } apptId)
            {
                var appt = await db.Appointments.FirstOrDefaultAsync(a => a.Id == apptId);
                if (appt is not null) appt.Status = "Muayenede";
            }
            db.Log("Başlatma", "Muayene", exam.Id, $"{animal.Name} için muayene başlatıldı");
            // One save writes the new exam, the animal's status, the appointment status and the
            // log entry together.
            await db.SaveChangesAsync();

            exam.Animal = animal;
            return Results.Created($"/api/v1/examinations/{exam.Id}", Shape(exam, animal));
        }).Requires("clinical.write");

        // ---- Açık (tamamlanmamış) muayeneler ----------------------------------
        api.MapGet("/examinations/open", async (AppDbContext db) =>
        {
            // Open exams are listed oldest first by start time.
            var list = await db.Examinations.Include(e => e.Animal).ThenInclude(a => a.Owner)
                .Where(e => e.CompletedAtUtc == null)
                .OrderBy(e => e.StartedAtUtc)
                .ToListAsync();
            // Exams whose Animal came back null are skipped so the projection can dereference it
            // safely.
            return Results.Ok(list.Where(e => e.Animal is not null).Select(e => new
            {
                id = e.Id, startedAt = e.StartedAtUtc, vetName = e.VetName, complaint = e.Complaint,
                animal = new { id = e.Animal!.Id, name = e.Animal.Name, species = e.Animal.Species, breed = e.Animal.Breed, photoKey = e.Animal.PhotoKey, tone = e.Animal.Tone, owner = e.Animal.Owner?.FullName }
            }));
        });

        api.MapGet("/examinations/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            var exam = await Load(db, id);
            // Shape is given the animal loaded by Load.
            return exam is null ? Missing("Muayene") : Results.Ok(Shape(exam, exam.Animal!));
        });

        // ---- Otomatik kaydet (PUT) — çalışılırken -----------------------------
        api.MapPut("/examinations/{id:guid}", async (Guid id, ExamRequest req, AppDbContext db) =>
        {
            var exam = await Load(db, id);
            if (exam is null) return Missing("Muayene");
            // A completed exam is rejected before anything is touched.
            if (exam.IsCompleted) return Conflict("Tamamlanmış muayene değiştirilemez.");
            // When the client sends a Version, the tracked original value is replaced by it. The
            // save is then checked against the version the client last saw, not the one just
            // loaded.
            if (req.Version.HasValue) db.Entry(exam).Property(e => e.Version).OriginalValue = req.Version.Value;
            // A null value does not match a relational pattern, so a missing temperature passes.
            // 46 is rejected, and so is 24.9.
            if (req.TemperatureC is < 25 or > 45) return Bad("Vücut ısısı değeri geçersiz.");
            if (req.BodyConditionScore is < 1 or > 9) return Bad("Vücut kondisyon skoru 1–9 arasında olmalı.");

            // Every scalar field is overwritten on each autosave, so a field the client leaves out
            // is cleared. Null text becomes "", and null numbers stay null.
            exam.Complaint = (req.Complaint ?? "").Trim();
            // For example, ["öksürük", "ateş"] is stored as "öksürük|ateş", and Shape splits it
            // back.
            exam.Symptoms = string.Join('|', req.Symptoms ?? Array.Empty<string>());
            exam.SymptomDuration = req.SymptomDuration ?? "";
            exam.TemperatureC = req.TemperatureC;
            exam.PulsePerMin = req.PulsePerMin;
            exam.RespirationPerMin = req.RespirationPerMin;
            exam.CapillaryRefillSec = req.CapillaryRefillSec;
            exam.WeightKg = req.WeightKg;
            exam.BodyConditionScore = req.BodyConditionScore;
            exam.Diagnoses = string.Join('|', req.Diagnoses ?? Array.Empty<string>());
            // A missing certainty falls back to "Ön tanı" rather than null.
            exam.DiagnosisCertainty = req.DiagnosisCertainty ?? "Ön tanı";
            exam.Notes = req.Notes?.Trim();
            exam.FollowUpOn = req.FollowUpOn;

            // Alt koleksiyonlar yeniden kurulur (taslakken serbest).
            db.RemoveRange(exam.Findings);
            // All child rows are deleted and rebuilt from the request, so the request always
            // carries the full list, and a list that is left out empties that collection.
            db.RemoveRange(exam.Prescription);
            db.RemoveRange(exam.Services);
            // Findings for unknown system names are dropped, and a note is kept only on an
            // abnormal finding.
            exam.Findings = (req.Findings ?? Array.Empty<FindingDto>())
                .Where(f => Systems.Contains(f.System))
                .Select(f => new ExamFinding { ExaminationId = id, System = f.System, Normal = f.Normal, Note = f.Normal ? null : f.Note?.Trim() }).ToList();
            // Prescription lines with a blank name are dropped; a missing dose or duration is
            // stored as "".
            exam.Prescription = (req.Prescription ?? Array.Empty<RxDto>())
                .Where(p => !string.IsNullOrWhiteSpace(p.Name))
                .Select(p => new PrescriptionItem { ExaminationId = id, ProductId = p.ProductId, Name = p.Name.Trim(), Dose = p.Dose ?? "", Duration = p.Duration ?? "", DrugGroup = p.DrugGroup }).ToList();
            // Service lines with a blank name or a negative price are dropped; a price of zero is
            // kept.
            exam.Services = (req.Services ?? Array.Empty<ServiceDto>())
                .Where(s => !string.IsNullOrWhiteSpace(s.Name) && s.Price >= 0)
                .Select(s => new ExamService { ExaminationId = id, ProductId = s.ProductId, Name = s.Name.Trim(), Price = s.Price }).ToList();
            // The rebuilt children are added explicitly so they are inserted, while the removed
            // ones are deleted in the same save.
            db.AddRange(exam.Findings);
            db.AddRange(exam.Prescription);
            db.AddRange(exam.Services);
            // Marking the exam Modified writes all of its properties on every autosave, even when
            // no value changed.
            db.Entry(exam).State = EntityState.Modified;

            await db.SaveChangesAsync();
            return Results.Ok(Shape(exam, exam.Animal!));
        }).Requires("clinical.write");

        // ---- Muayeneyi tamamla — teşhis + fatura kalemleri + reçete + kondisyon --
        api.MapPost("/examinations/{id:guid}/complete", async (Guid id, AppDbContext db, ICurrentUser current) =>
        {
            var exam = await Load(db, id);
            if (exam is null) return Missing("Muayene");
            // Completion can happen only once; a second call gets a conflict, and no invoice is
            // created twice.
            if (exam.IsCompleted) return Conflict("Muayene zaten tamamlanmış.");
            var animal = exam.Animal!;
            // Symptoms is the joined string here, so an empty symptom list counts as missing.
            if (string.IsNullOrWhiteSpace(exam.Complaint) && string.IsNullOrWhiteSpace(exam.Symptoms))
                return Bad("Tamamlamadan önce şikâyet ya da belirti girin.");

            exam.CompletedAtUtc = DateTime.UtcNow;
            animal.LastVisitUtc = exam.CompletedAtUtc;
            // The status depends only on whether any prescription lines exist, not on the
            // diagnosis.
            animal.Status = exam.Prescription.Count > 0 ? "Tedavide" : "Sağlıklı";

            // Ağırlıkta değişim varsa ağırlık zaman serisine yazılır.
            if (exam.WeightKg is > 0 && exam.WeightKg != animal.WeightKg)
                db.Weights.Add(new WeightRecord { AnimalId = animal.Id, MeasuredOn = Today, WeightKg = exam.WeightKg.Value });
            // A weight record is added only when the weight changed, but any positive exam weight
            // becomes the animal's weight. For example, exam 12.4 against animal 12.0 adds a
            // record dated Today and sets 12.4; 12.0 against 12.0 adds nothing.
            if (exam.WeightKg is > 0) animal.WeightKg = exam.WeightKg;

            // Hizmet satırları olan bir fatura açılır.
            Invoice? invoice = null;
            // An invoice is opened only when there are service lines. Its total is the sum of
            // their prices, so 500 and 250 give 750, with one line per service.
            if (exam.Services.Count > 0)
            {
                invoice = new Invoice
                {
                    BranchId = exam.BranchId,
                    Number = await Ledger.NextInvoiceNumber(db),
                    OwnerId = animal.OwnerId,
                    AnimalId = animal.Id,
                    ExaminationId = exam.Id,
                    CustomerName = animal.Owner?.FullName ?? "",
                    Description = $"{animal.Name} · muayene",
                    Total = exam.Services.Sum(s => s.Price),
                    Lines = exam.Services.Select(s => new InvoiceLine { ProductId = s.ProductId, Name = s.Name, UnitPrice = s.Price }).ToList(),
                };
                db.Invoices.Add(invoice);
                // The exam keeps the id of the invoice that was opened from it.
                exam.InvoiceId = invoice.Id;
            }

            // A linked appointment is closed, and a missing one is skipped.
            if (exam.AppointmentId is { } apptId)
            {
                var appt = await db.Appointments.FirstOrDefaultAsync(a => a.Id == apptId);
                if (appt is not null) appt.Status = "Tamamlandı";
            }
            // The log lists the diagnoses comma-separated, so "A|B" becomes "A, B", or notes that
            // no diagnosis was entered.
            db.Log("Tamamlama", "Muayene", exam.Id, $"{animal.Name}: {(string.IsNullOrEmpty(exam.Diagnoses) ? "tanı girilmedi" : exam.Diagnoses.Replace("|", ", "))}; {exam.Prescription.Count} kalem reçete");

            // One save writes the exam, the animal, the weight record, the invoice, the
            // appointment and the log entry.
            await db.SaveChangesAsync();
            // invoiceTotal is 0 and the invoice fields are null when no invoice was opened.
            return Results.Ok(new { exam = Shape(exam, animal), invoiceId = invoice?.Id, invoiceNumber = invoice?.Number, invoiceTotal = invoice?.Total ?? 0 });
        }).Requires("clinical.write");

        // ---- Yaklaşan aşılar --------------------------------------------------
        api.MapGet("/vaccinations/due", async (AppDbContext db, int? days) =>
        {
            var today = Today;
            // The window defaults to 30 days and is clamped to 1–365, so days=0 gives 1 and
            // days=1000 gives 365.
            var limit = today.AddDays(Math.Clamp(days ?? 30, 1, 365));
            // There is only an upper bound on the due date, so overdue doses that have not been
            // applied are listed too.
            var list = await db.Vaccinations.Include(v => v.Animal).ThenInclude(a => a!.Owner)
                .Where(v => v.AppliedOn == null && v.DueOn != null && v.DueOn <= limit)
                .OrderBy(v => v.DueOn)
                .ToListAsync();
            // daysUntil is negative for overdue doses: one due three days ago gives -3.
            return Results.Ok(list.Where(v => v.Animal is not null).Select(v => new
            {
                id = v.Id, vaccineName = v.VaccineName, dueOn = v.DueOn, daysUntil = (v.DueOn!.Value.DayNumber - today.DayNumber),
                animal = new { id = v.Animal!.Id, name = v.Animal.Name, species = v.Animal.Species, photoKey = v.Animal.PhotoKey, tone = v.Animal.Tone },
                owner = new { name = v.Animal.Owner?.FullName, phone = v.Animal.Owner?.Phone }
            }));
        });

        api.MapPost("/animals/{animalId:guid}/vaccinations", async (Guid animalId, VaccinationRequest req, AppDbContext db, ICurrentUser current) =>
        {
            if (string.IsNullOrWhiteSpace(req.VaccineName)) return Bad("Aşı adı gerekli.");
            var animal = await db.Animals.FirstOrDefaultAsync(a => a.Id == animalId);
            if (animal is null) return Missing("Hasta");
            var applied = req.AppliedOn ?? Today;
            // A missing date means today; a date after today is rejected.
            if (applied > Today) return Bad("Uygulama tarihi gelecekte olamaz.");

            var name = req.VaccineName.Trim();
            // The earliest pending record for the same vaccine name is marked as given, so a
            // planned dose is used up instead of duplicated.
            var record = await db.Vaccinations
                .Where(v => v.AnimalId == animalId && v.VaccineName == name && v.AppliedOn == null)
                .OrderBy(v => v.DueOn)
                .FirstOrDefaultAsync();
            var isNew = record is null;
            record ??= new Vaccination { AnimalId = animalId, VaccineName = name };
            record.AppliedOn = applied;
            record.LotNo = req.LotNo?.Trim();
            record.ProductId = req.ProductId;
            record.AppliedByUserId = current.UserId;
            record.Notes = req.Notes?.Trim();
            // Only a new record needs adding; one found by the query is already tracked.
            if (isNew) db.Vaccinations.Add(record);

            // When a product is given, one unit is withdrawn from stock. A non-null error string
            // ends the request before its SaveChangesAsync.
            if (req.ProductId is { } productId
                && await Ledger.Withdraw(db, current, productId, 1, "Kullanım",
                    $"{animal.Name} · {name}", "Aşı", record.Id) is { } stockError)
                return Bad(stockError);

            // Sonraki doz tarihi verilmemişse ve bekleyen başka kayıt yoksa protokolden hesaplanır.
            var next = req.NextDueOn;
            // This checks the database for another pending dose of the same vaccine, excluding
            // this record and archived ones.
            var exactDuplicate = await db.Vaccinations.AnyAsync(v =>
                v.AnimalId == animalId && v.VaccineName == name && v.AppliedOn == null && v.Id != record.Id && !v.IsArchived);
            // A next-due date sent by the client skips this check and is always used.
            if (next is null && !exactDuplicate)
            {
                var protocol = await db.VaccineProtocols.FirstOrDefaultAsync(
                    p => !p.IsArchived && p.Species == animal.Species && p.VaccineName == name);
                // Only a protocol with a positive RepeatDays sets the next dose. For example,
                // RepeatDays 365 puts it 365 days after the applied date.
                if (protocol is { RepeatDays: > 0 })
                    next = applied.AddDays(protocol.RepeatDays);
            }
            if (next is { } n)
            {
                // The next dose is stored as a new pending record with no applied date, so it
                // shows up in the due list.
                db.Vaccinations.Add(new Vaccination { AnimalId = animalId, VaccineName = name, DueOn = n });
            }
            db.Log("Uygulama", "Aşı", record.Id, $"{animal.Name}: {name}{(req.LotNo is null ? "" : $" · parti {req.LotNo}")}");
            await db.SaveChangesAsync();
            // nextDueOn is null when neither the client nor a protocol gave a date.
            return Results.Ok(new { id = record.Id, nextDueOn = next });
        }).Requires("clinical.write");

        api.MapPost("/animals/{animalId:guid}/vaccinations/plan", async (Guid animalId, PlanRequest req, AppDbContext db) =>
        {
            if (string.IsNullOrWhiteSpace(req.VaccineName)) return Bad("Aşı adı gerekli.");
            if (!await db.Animals.AnyAsync(a => a.Id == animalId)) return Missing("Hasta");
            // The due date is stored as sent; it is not checked against today.
            var vaccination = new Vaccination { AnimalId = animalId, VaccineName = req.VaccineName.Trim(), DueOn = req.DueOn };
            db.Vaccinations.Add(vaccination);
            db.Log("Planlama", "Aşı", vaccination.Id, $"{vaccination.VaccineName} · {req.DueOn:dd.MM.yyyy}");
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/vaccinations/{vaccination.Id}", new { id = vaccination.Id });
        }).Requires("clinical.write");
    }
    /// <summary>
    /// Request body for planning a vaccine dose: the name and the due date.
    /// </summary>
    public sealed record PlanRequest(string VaccineName, DateOnly DueOn);
}
