/*
 * Runs the inpatient ward: admitting an animal, recording observations on it, planning and
 * completing treatments, and discharging it with an optional invoice. Every route loads its
 * Hospitalization rows through AppDbContext and shapes the output with Summary and TaskShape.
 * Those two helpers share the 15-minute overdue and 60-minute upcoming windows, so a task's state
 * reads the same on every screen. Stock leaves the store in one place only: when a task is marked
 * done, through Ledger.Withdraw, which sets StockDeducted. Discharge bills only tasks carrying
 * that flag, so planned but unperformed items never touch stock or the invoice.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// Yatılı hasta — bir veterinerin gün içinde rutin olarak yaptığı iki şeyi dijitalleştirir:
/// (1) kafeste takip: vücut ısısı / nabız / solunum / iştah / kilo gözlemleri (<see cref="HospitalNote"/>),
/// (2) uygulama, pansuman, serum, ilaç planı (<see cref="HospitalTask"/>). "Yapıldı" demek bilinçli bir
/// işlemdir: ürün kullanılmışsa depodan düşer (<see cref="Ledger.Withdraw"/>), taburcu
/// edilirken istenirse yapılanlardan yatış faturası kesilir. Uygulanmamış bir kalemin stoğa dokunması mümkün değil.
/// </summary>
public static class HospitalEndpoints
{
    /// <summary>
    /// Registers every ward route on the given group. The read routes carry no permission, while
    /// each write route is tagged with Requires("clinical.write").
    /// </summary>
    public static void MapHospital(this RouteGroupBuilder api)
    {
        // --- zamanı gelen / geciken kontroller -------------------------------------------------
        api.MapGet("/hospital/alerts", async (AppDbContext db) =>
        {
            // Now is read once and reused, so the due filter, minutesLate and state are all
            // computed against the same instant.
            var now = Now;
            // Pulls every undone task of every stay that has not been discharged, not only the due
            // ones. The in-memory list also yields nextDueAtUtc for tasks still in the future.
            var open = await db.HospitalTasks.Where(t => t.DoneAtUtc == null)
                .Join(db.Hospitalizations.Where(h => h.DischargedAtUtc == null),
                    t => t.HospitalizationId, h => h.Id,
                    (t, h) => new { t.Id, t.Title, t.DueAtUtc, t.Note, stayId = h.Id, h.AnimalId, h.Cage })
                .ToListAsync();
            // Due means at or before now. For example, a task due at 10:00 checked at 09:59 is
            // left out here and only affects nextDueAtUtc.
            var due = open.Where(t => t.DueAtUtc <= now).OrderBy(t => t.DueAtUtc).ToList();
            // Animal names come from a second query keyed by the distinct animal ids. An animal
            // whose row is not found shows an empty name instead of failing.
            var animalIds = due.Select(t => t.AnimalId).Distinct().ToList();
            var names = await db.Animals.Where(a => animalIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name);

            // minutesLate truncates toward zero, so a task due 90 seconds ago reports 1. A task is
            // "Gecikti" only once it is more than 15 minutes past due, the same threshold
            // TaskShape uses.
            var items = due.Select(t => new
            {
                id = t.Id, title = t.Title, dueAtUtc = t.DueAtUtc, note = t.Note,
                stayId = t.stayId, animalId = t.AnimalId, animalName = names.GetValueOrDefault(t.AnimalId, ""), cage = t.Cage,
                minutesLate = (int)(now - t.DueAtUtc).TotalMinutes,
                state = t.DueAtUtc < now.AddMinutes(-15) ? "Gecikti" : "Zamanı geldi",
            }).ToList();

            // The due count includes the overdue tasks. nextDueAtUtc is null when no future task
            // exists, because DefaultIfEmpty on a DateTime? yields a single null and Min returns
            // it.
            return Results.Ok(new
            {
                items,
                counts = new { due = items.Count, overdue = items.Count(i => i.state == "Gecikti") },
                nextDueAtUtc = open.Where(t => t.DueAtUtc > now).Select(t => (DateTime?)t.DueAtUtc).DefaultIfEmpty().Min(),
            });
        });

        // --- sayfa özeti: yatanlar, kontrol sayıları, son taburcular ---------------------------
        api.MapGet("/hospital", async (AppDbContext db) =>
        {
            // The page shows open stays plus stays discharged within the last seven days. The
            // since cutoff limits the query to those.
            var since = Now.AddDays(-7);
            var all = await db.Hospitalizations.Include(h => h.Animal).ThenInclude(a => a!.Owner)
                .Include(h => h.Notes).Include(h => h.Tasks)
                .Where(h => h.DischargedAtUtc == null || h.DischargedAtUtc >= since)
                .ToListAsync();
            // Stays without a loaded Animal are dropped, because Summary dereferences Animal
            // unconditionally.
            var resting = all.Where(h => h.DischargedAtUtc == null && h.Animal != null)
                .OrderBy(h => h.AdmittedAtUtc).ToList();

            // The appetite list is sent along so the client offers exactly the values the notes
            // route accepts.
            return Results.Ok(new
            {
                appetites = Appetites,
                counts = new
                {
                    active = resting.Count,
                    dueTasks = resting.Sum(h => h.Tasks.Count(t => !t.DoneAtUtc.HasValue
                        && t.DueAtUtc >= Now.AddMinutes(-15) && t.DueAtUtc <= Now.AddMinutes(60))),
                    overdueTasks = resting.Sum(h => h.Tasks.Count(t => !t.DoneAtUtc.HasValue && t.DueAtUtc < Now.AddMinutes(-15))),
                    dischargedThisWeek = all.Count(h => h.DischargedAtUtc != null),
                },
                // yatanlar
                active = resting.Select(Summary),
                // son 7 günde taburcu edilenler — yapılan tedavi başka yerden görülemez
                discharged = all.Where(h => h.DischargedAtUtc != null && h.Animal != null)
                    .OrderByDescending(h => h.DischargedAtUtc).Select(Summary),
            });
        });

        // Returns the full record of one stay: summary, discharge note, linked invoice, the
        // products actually consumed, all observations and all tasks.
        api.MapGet("/hospitalizations/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            // A missing stay and a stay whose animal failed to load both produce the same
            // not-found result.
            var h = await Load(db, id);
            if (h?.Animal == null) return AuthExtensions.Missing("Yatış");

            // tedavide kullanılan ürünlerin adı (satın alım/hareket geçmişinden daha anlaşılır)
            var productIds = h.Tasks.Where(t => t.ProductId != null).Select(t => t.ProductId!.Value).Distinct().ToList();
            // Product rows are fetched once by id. Every later lookup in this handler is guarded
            // by ContainsKey or GetValueOrDefault, so a deleted product is skipped instead of
            // throwing.
            var products = await db.Products.Where(x => productIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id);

            // usedProducts counts only tasks whose stock was really withdrawn, summed per product
            // and priced at the current SalePrice. For example, 3 doses of 0.5 give quantity 1.5,
            // and at a price of 40 the total is 60.00. Tasks list open items first, earliest due
            // first, then done items newest first: every done task ties on MaxValue, so
            // ThenByDescending(DoneAtUtc) decides their order.
            return Results.Ok(new
            {
                summary = Summary(h),
                h.DischargeNote,
                h.InvoiceId,
                usedProducts = h.Tasks.Where(t => t.StockDeducted && t.ProductId != null && t.Quantity != null && products.ContainsKey(t.ProductId.Value))
                    .GroupBy(t => t.ProductId!.Value).Select(g => new
                    {
                        name = products[g.Key].Name, unit = products[g.Key].Unit,
                        quantity = g.Sum(t => t.Quantity!.Value), unitPrice = products[g.Key].SalePrice,
                        total = Math.Round(g.Sum(t => t.Quantity!.Value) * products[g.Key].SalePrice, 2),
                    }),
                notes = h.Notes.OrderByDescending(n => n.AtUtc).Select(n => new
                {
                    n.Id, n.AtUtc, n.TemperatureC, n.PulsePerMin, n.RespirationPerMin, n.WeightKg,
                    n.Appetite, n.Note, n.ByName,
                }),
                tasks = h.Tasks.OrderBy(t => t.DoneAtUtc.HasValue ? 1 : 0).ThenBy(t => t.DoneAtUtc.HasValue ? DateTime.MaxValue : t.DueAtUtc)
                    .ThenByDescending(t => t.DoneAtUtc).Select(t => TaskShape(t, t.ProductId != null ? products.GetValueOrDefault(t.ProductId.Value) : null)),
            });
        });

        // --- yatır -----------------------------------------------------------------------------
        api.MapPost("/animals/{animalId:guid}/hospitalizations", async (Guid animalId, AdmitRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // The Owner is loaded with the animal because the Summary returned at the end shows
            // the owner name and phone.
            var animal = await db.Animals.Include(a => a.Owner).FirstOrDefaultAsync(a => a.Id == animalId);
            if (animal == null) return AuthExtensions.Missing("Hasta");
            // The reason is required, trimmed, and limited to 200 characters. A null reason is
            // treated as empty and rejected.
            var reason = (req.Reason ?? "").Trim();
            if (reason.Length == 0) return AuthExtensions.Bad("Yatış nedenini yazın.");
            if (reason.Length > 200) return AuthExtensions.Bad("Yatış nedeni çok uzun.");
            // A null daily fee passes here and is stored later as 0, which means no ward fee line
            // at discharge.
            if (req.DailyFee is < 0) return AuthExtensions.Bad("Günlük ücret eksi olamaz.");

            // An animal can have at most one open stay at a time, meaning a stay with no discharge
            // time.
            if (await db.Hospitalizations.AnyAsync(h => h.AnimalId == animalId && h.DischargedAtUtc == null))
                return AuthExtensions.Conflict($"{animal.Name} zaten yatıyor.");

            // A cage is optional. Only a non-empty cage is checked against the other open stays,
            // so any number of stays may have no cage.
            var cage = (req.Cage ?? "").Trim();
            if (cage.Length > 0)
            {
                var cageTaken = await db.Hospitalizations.AnyAsync(h => h.DischargedAtUtc == null && h.Cage == cage);
                if (cageTaken) return AuthExtensions.Conflict($"“{cage}” şu an dolu.");
            }

            // StatusBefore keeps the animal's status from before admission, so discharge can put
            // it back. The BranchId falls back to Guid.Empty when the current user has no branch.
            var record = new Hospitalization
            {
                BranchId = current.BranchId ?? Guid.Empty,
                AnimalId = animalId, Reason = reason, Cage = cage, DailyFee = req.DailyFee ?? 0,
                VetName = current.UserName,
                StatusBefore = animal.Status,
            };
            db.Hospitalizations.Add(record);
            // Setting the status to StatusIn and writing the log entry happen before the single
            // SaveChangesAsync, so the stay, the status change and the log are written in the same
            // save.
            animal.Status = StatusIn;
            db.Log("Yatış", "Hasta", animalId, $"{animal.Name} yatırıldı: {reason}{(cage.Length > 0 ? $" · {cage}" : "")}");
            await db.SaveChangesAsync();
            // Animal is attached to the saved record because Summary reads it for the 201 response
            // body.
            record.Animal = animal;
            return Results.Created($"/api/v1/hospitalizations/{record.Id}", Summary(record));
        }).Requires("clinical.write");

        // --- rutin gözlem: ısı / nabız / solunum / iştah / kilo --------------------------------
        api.MapPost("/hospitalizations/{id:guid}/notes", async (Guid id, NoteRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // Load brings in Animal, which the weight update further down reads and changes.
            var h = await Load(db, id);
            if (h?.Animal == null) return AuthExtensions.Missing("Yatış");
            if (h.DischargedAtUtc != null) return AuthExtensions.Conflict("Taburcu edilmiş hastaya gözlem eklenemez.");

            // A note must carry at least one value: a measurement, an appetite or free text. An
            // entirely empty submission is rejected.
            var note = (req.Note ?? "").Trim();
            if (req.TemperatureC == null && req.PulsePerMin == null && req.RespirationPerMin == null
                && req.WeightKg == null && string.IsNullOrWhiteSpace(req.Appetite) && note.Length == 0)
                return AuthExtensions.Bad("En az bir bulgu ya da not girin.");

            // Samimi doğrulama — yanlış tuşlamayı tartışmasız engeller, gerçek vakayı engellemez.
            if (req.TemperatureC is < 25m or > 45m) return AuthExtensions.Bad("Vücut ısısı değeri geçersiz.");
            // Each range check applies only to fields that are present. Null matches none of these
            // patterns, so an omitted value passes. Temperature 24.9 or 45.1 fails, and 25 and 45
            // pass.
            if (req.PulsePerMin is < 0 or > 400 || req.RespirationPerMin is < 0 or > 300)
                return AuthExtensions.Bad("Nabız ya da solunum değeri geçersiz.");
            if (req.WeightKg is <= 0 or > 2000) return AuthExtensions.Bad("Kilo değeri geçersiz.");
            // Appetite must match one of the Appetites values exactly, with the same case and
            // spelling.
            if (!string.IsNullOrWhiteSpace(req.Appetite) && !Appetites.Contains(req.Appetite))
                return AuthExtensions.Bad("Geçersiz iştah değeri.");
            if (note.Length > 500) return AuthExtensions.Bad("Not en çok 500 karakter olabilir.");

            // Blank appetite and blank text are stored as null rather than as empty strings.
            var record = new HospitalNote
            {
                HospitalizationId = id,
                TemperatureC = req.TemperatureC, PulsePerMin = req.PulsePerMin,
                RespirationPerMin = req.RespirationPerMin, WeightKg = req.WeightKg,
                Appetite = string.IsNullOrWhiteSpace(req.Appetite) ? null : req.Appetite,
                Note = note.Length > 0 ? note : null, ByName = current.UserName,
            };
            db.HospitalNotes.Add(record);

            // kilo ayrı bir ölçüm değil yatışın parçası — kartın üzerindeki kiloyu da güncelle
            if (req.WeightKg is decimal kg && kg != h.Animal.WeightKg)
            {
                // When the weight differs from the one on the animal card, a WeightRecord is added
                // and the card updated. The date is taken from the UTC clock after adding
                // Seed.Istanbul.
                db.Weights.Add(new WeightRecord { AnimalId = h.AnimalId, MeasuredOn = DateOnly.FromDateTime(Now + Seed.Istanbul), WeightKg = kg });
                h.Animal.WeightKg = kg;
            }
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/hospitalizations/{id}", new { id = record.Id });
        }).Requires("clinical.write");

        // --- uygulama / plan: tek uygulama ya da her X saatte bir, N kez -----------------------
        api.MapPost("/hospitalizations/{id:guid}/tasks", async (Guid id, TaskRequest req, AppDbContext db) =>
        {
            // Only the stay itself is needed here, so none of its related data is included.
            var h = await db.Hospitalizations.FirstOrDefaultAsync(x => x.Id == id);
            if (h == null) return AuthExtensions.Missing("Yatış");
            if (h.DischargedAtUtc != null) return AuthExtensions.Conflict("Taburcu edilmiş hastaya uygulama planlanamaz.");

            var title = (req.Title ?? "").Trim();
            if (title.Length == 0) return AuthExtensions.Bad("Uygulamayı yazın (ör. Maropitant 1 mg/kg SC).");
            if (title.Length > 120) return AuthExtensions.Bad("Uygulama adı çok uzun.");
            // Both a day and a clock value that TimeOnly.TryParse accepts are required. Together
            // they are the start time of the plan.
            if (req.Day is not { } date || !TimeOnly.TryParse(req.Clock, out var time))
                return AuthExtensions.Bad("Tarih ve saat gerekli.");

            // A missing or zero repeat interval means a single task, and any requested Count is
            // then ignored. A negative interval also yields a count of 1 first, and the range
            // check below then rejects it.
            var repeat = req.RepeatHours ?? 0;
            var count = repeat <= 0 ? 1 : req.Count ?? 1;
            if (repeat is < 0 or > 72) return AuthExtensions.Bad("Tekrar aralığı 1–72 saat olmalı.");
            if (count is < 1 or > 40) return AuthExtensions.Bad("Tekrar sayısı 1–40 arasında olmalı.");

            // The entered day and time are shifted by Seed.Istanbul so they can be compared with
            // the UTC admission time. A start up to one hour before admission is still accepted.
            var first = date.ToDateTime(time) - Seed.Istanbul;
            if (first < h.AdmittedAtUtc.AddHours(-1)) return AuthExtensions.Bad("Uygulama saati yatıştan önce olamaz.");

            var note = string.IsNullOrWhiteSpace(req.Note) ? null : req.Note!.Trim();
            decimal? quantity = null;
            // Only a stock product may be attached to a task, not a service item. Its quantity
            // defaults to 1 and must be above 0 and at most 1000.
            if (req.ProductId is { } productId)
            {
                var product = await db.Products.FirstOrDefaultAsync(x => x.Id == productId);
                if (product == null) return AuthExtensions.Missing("Ürün");
                if (product.IsService) return AuthExtensions.Bad("Hizmet kalemleri stoktan düşmez; bir stok ürünü seçin.");
                quantity = req.Quantity ?? 1m;
                if (quantity is <= 0 or > 1000) return AuthExtensions.Bad("Miktar sıfırdan büyük olmalı.");
            }

            // Creates count tasks spaced repeat hours apart. For example, a first dose at 08:00,
            // every 8 hours, 3 times, gives 08:00, 16:00 and 00:00 the next day. All of them share
            // the same product and quantity, and all are saved in a single SaveChangesAsync.
            for (var i = 0; i < count; i++)
                db.HospitalTasks.Add(new HospitalTask
                {
                    HospitalizationId = id, Title = title,
                    DueAtUtc = first.AddHours((double)(repeat * i)), Note = note,
                    ProductId = req.ProductId, Quantity = quantity,
                });
            await db.SaveChangesAsync();
            return Results.Ok(new { created = count });
        }).Requires("clinical.write");

        // --- uygulandı -------------------------------------------------------------------------
        api.MapPost("/hospital-tasks/{id:guid}/done", async (Guid id, DoneRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // The task's stay is loaded because its AnimalId is used to name the stock movement
            // below.
            var task = await db.HospitalTasks.FirstOrDefaultAsync(t => t.Id == id);
            if (task == null) return AuthExtensions.Missing("Uygulama");
            var h = await db.Hospitalizations.FirstOrDefaultAsync(x => x.Id == task.HospitalizationId);
            if (h == null) return AuthExtensions.Missing("Yatış");
            // Marking a task done happens once only. A repeat request is refused, so stock is
            // never withdrawn twice for the same task.
            if (task.DoneAtUtc != null) return AuthExtensions.Conflict("Bu uygulama zaten yapıldı olarak işaretlenmiş.");

            Product? product = null;
            // Stock is withdrawn only when the task has both a product and a quantity and the
            // caller did not send SkipStock true. req may be null, in which case the withdrawal
            // happens.
            if (task.ProductId is { } productId && task.Quantity is { } quantity && req?.SkipStock != true)
            {
                var animal = await db.Animals.Where(a => a.Id == h.AnimalId).Select(a => a.Name).FirstOrDefaultAsync();
                // A non-null return from Withdraw is a message explaining why it refused. In that
                // case the task stays undone and the message is sent back.
                var shortage = await Ledger.Withdraw(db, current, productId, quantity, "Kullanım",
                    $"{animal} · yatış · {task.Title}", "Yatış", task.Id);
                if (shortage != null) return AuthExtensions.Bad(shortage);
                // StockDeducted is set only after a successful withdrawal. The detail view and the
                // discharge invoice rely on this flag.
                task.StockDeducted = true;
                // The product is loaded only in the withdrawn case, so a task completed without a
                // stock movement is returned without a product name or unit.
                product = await db.Products.FirstOrDefaultAsync(x => x.Id == productId);
            }

            task.DoneAtUtc = Now;
            task.DoneByName = current.UserName;
            // A completion note is appended to the planned note with " · ", or becomes the note if
            // there was none.
            if (!string.IsNullOrWhiteSpace(req?.Note))
                task.Note = string.IsNullOrWhiteSpace(task.Note) ? req.Note!.Trim() : $"{task.Note} · {req.Note!.Trim()}";
            await db.SaveChangesAsync();
            return Results.Ok(TaskShape(task, product));
        }).Requires("clinical.write");

        // --- planlanmış ama yapılmamış bir kaydı silmek (yapılmışlar silinmez) ----------------
        api.MapDelete("/hospital-tasks/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            var task = await db.HospitalTasks.FirstOrDefaultAsync(t => t.Id == id);
            // A task whose stay no longer exists is reported as missing, the same as an unknown
            // task.
            if (task == null || !await db.Hospitalizations.AnyAsync(x => x.Id == task.HospitalizationId))
                return AuthExtensions.Missing("Uygulama");
            // Done tasks are kept so that their stock movement stays matched to a billable record.
            if (task.DoneAtUtc != null) return AuthExtensions.Conflict("Yapılmış uygulama silinemez.");
            db.HospitalTasks.Remove(task);
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("clinical.write");

        // --- taburcu: yapılan uygulamalardan fatura önerilir -----------------------------------
        api.MapPost("/hospitalizations/{id:guid}/discharge", async (Guid id, DischargeRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // Load brings in the animal, its owner, its notes and its tasks; the status reset and
            // the invoice below use all of them.
            var h = await Load(db, id);
            if (h?.Animal == null) return AuthExtensions.Missing("Yatış");
            if (h.DischargedAtUtc != null) return AuthExtensions.Conflict("Hasta zaten taburcu edilmiş.");

            h.DischargedAtUtc = Now;
            h.DischargeNote = string.IsNullOrWhiteSpace(req.Note) ? null : req.Note.Trim();
            // The status is set back to StatusBefore, stored at admission; a stay without one
            // falls back to a fixed value.
            h.Animal.Status = string.IsNullOrEmpty(h.StatusBefore) ? "Sağlıklı" : h.StatusBefore;
            h.Animal.LastVisitUtc = Now;

            // days comes from DaysOf using the discharge time just set. It is used for the fee
            // line, the description and the log entry.
            var days = DaysOf(h);
            var skipped = h.Tasks.Count(t => !t.DoneAtUtc.HasValue); // verilmemiş iğne faturaya girmez
            // Only products of tasks that actually withdrew stock are priced, at today's
            // SalePrice.
            var usedIds = h.Tasks.Where(t => t.StockDeducted && t.ProductId != null)
                .Select(t => t.ProductId!.Value).Distinct().ToList();
            var products = await db.Products.Where(x => usedIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id);

            // Invoice lines are built whether or not an invoice is requested. The log and the
            // response report days and skipped tasks in every case.
            var lines = new List<InvoiceLine>();
            // The ward fee line is days times DailyFee. For example, a 3-day stay at 500 adds
            // 1500. A fee of 0 adds no line.
            if (h.DailyFee > 0)
                lines.Add(new InvoiceLine { Name = "Yatış ücreti", Quantity = days, UnitPrice = h.DailyFee });
            // Tasks are grouped per product, one line per product with the summed quantity. A
            // product that no longer exists is skipped.
            foreach (var g in h.Tasks.Where(t => t.StockDeducted && t.ProductId != null && t.Quantity != null)
                         .GroupBy(t => t.ProductId!.Value))
            {
                if (!products.TryGetValue(g.Key, out var p)) continue;
                lines.Add(new InvoiceLine { ProductId = p.Id, Name = p.Name, Quantity = g.Sum(t => t.Quantity!.Value), UnitPrice = p.SalePrice });
            }

            Invoice? invoice = null;
            // An invoice is created only when the caller asks for one and at least one line
            // exists. Otherwise the discharge still completes, without an invoice.
            if (req.CreateInvoice == true && lines.Count > 0)
            {
                invoice = new Invoice
                {
                    BranchId = h.BranchId,
                    Number = await Ledger.NextInvoiceNumber(db),
                    OwnerId = h.Animal.OwnerId, AnimalId = h.AnimalId,
                    CustomerName = h.Animal.Owner?.FullName ?? "",
                    Description = $"{h.Animal.Name} · yatış ({days} gün)",
                    Total = lines.Sum(l => l.LineTotal),
                    Lines = lines,
                };
                db.Invoices.Add(invoice);
                // The stay is linked to the invoice and saved in the same SaveChangesAsync as the
                // discharge itself.
                h.InvoiceId = invoice.Id;
            }

            db.Log("Taburcu", "Hasta", h.AnimalId, $"{h.Animal.Name} taburcu edildi · {days} gün{(skipped > 0 ? $" · {skipped} planlı uygulama yapılmadı" : "")}");
            await db.SaveChangesAsync();
            return Results.Ok(new { stay = Summary(h), days, skippedTasks = skipped, invoiceId = invoice?.Id, invoiceNumber = invoice?.Number, total = invoice?.Total ?? 0 });
        }).Requires("clinical.write");
    }

    // ---- ortak ------------------------------------------------------------------------------
    public const string StatusIn = "Yatıyor";
    /// <summary>
    /// These appetite values are the only ones the notes route accepts, and the ward page sends
    /// them to the client.
    /// </summary>
    public static readonly string[] Appetites = ["İyi", "Azalmış", "Yemiyor"];

    static DateTime Now => DateTime.UtcNow;

    /// <summary>
    /// Any started day counts as a full day, with a minimum of one. For example, 25 hours gives 2
    /// days, and 2 hours gives 1. An open stay is measured up to now.
    /// </summary>
    static int DaysOf(Hospitalization h) =>
        Math.Max(1, (int)Math.Ceiling(((h.DischargedAtUtc ?? Now) - h.AdmittedAtUtc).TotalDays));

    /// <summary>
    /// This overload lets Summary pass TaskShape as a method group, and gives a task shape without
    /// product details.
    /// </summary>
    static object TaskShape(HospitalTask t) => TaskShape(t, null);

    /// <summary>
    /// The state follows one chain of checks: done, then more than 15 minutes late, then due within
    /// the next 60 minutes, otherwise planned. For example, a task due in 30 minutes is "Zamanı
    /// geldi".
    /// </summary>
    static object TaskShape(HospitalTask t, Product? product) => new
    {
        t.Id, t.Title, t.DueAtUtc, t.DoneAtUtc, t.DoneByName, t.Note,
        productId = t.ProductId, quantity = t.Quantity, t.StockDeducted,
        productName = product?.Name, productUnit = product?.Unit,
        state = t.DoneAtUtc.HasValue ? "Yapıldı" : t.DueAtUtc < Now.AddMinutes(-15) ? "Gecikti"
            : t.DueAtUtc <= Now.AddMinutes(60) ? "Zamanı geldi" : "Planlı",
    };

    /// <summary>
    /// Builds the card used by the list, the detail view, admission and discharge. It requires
    /// Animal, Notes and Tasks to be loaded, which Load and the /hospital query both do.
    /// </summary>
    static object Summary(Hospitalization h)
    {
        var a = h.Animal!;
        // Only the most recent observation is shown on the card, together with the earliest open
        // task as nextTask.
        var lastNote = h.Notes.OrderByDescending(n => n.AtUtc).FirstOrDefault();
        var open = h.Tasks.Where(t => !t.DoneAtUtc.HasValue).OrderBy(t => t.DueAtUtc).ToList();
        return new
        {
            id = h.Id, h.AdmittedAtUtc, h.DischargedAtUtc, h.Reason, h.Cage, vetName = h.VetName,
            h.DailyFee, h.Version, active = h.DischargedAtUtc == null, days = DaysOf(h),
            animal = new { a.Id, a.Name, a.Species, a.Breed, photoKey = a.PhotoKey, a.Tone, a.Alert, weight = a.WeightKg, owner = a.Owner?.FullName, ownerPhone = a.Owner?.Phone },
            lastNote = lastNote == null ? null : new
            {
                lastNote.AtUtc, temperatureC = lastNote.TemperatureC, pulsePerMin = lastNote.PulsePerMin,
                respirationPerMin = lastNote.RespirationPerMin, lastNote.Appetite, lastNote.Note,
            },
            taskCount = h.Tasks.Count(t => t.StockDeducted),
            openTasks = open.Count,
            overdueTasks = open.Count(t => t.DueAtUtc < Now.AddMinutes(-15)),
            nextTask = open.Select(TaskShape).FirstOrDefault(),
        };
    }

    /// <summary>
    /// This is the shared loader for routes that need the whole stay. It returns null when no stay
    /// has the id.
    /// </summary>
    static Task<Hospitalization?> Load(AppDbContext db, Guid id) =>
        db.Hospitalizations.Include(h => h.Animal).ThenInclude(a => a!.Owner)
            .Include(h => h.Notes).Include(h => h.Tasks)
            .FirstOrDefaultAsync(h => h.Id == id);

    // ---- isteklerin şekli ---------------------------------------------------------------------
    public sealed record AdmitRequest(string? Reason, string? Cage, decimal? DailyFee);
    /// <summary>
    /// All fields are optional; the notes route requires at least one of them.
    /// </summary>
    public sealed record NoteRequest(decimal? TemperatureC, int? PulsePerMin, int? RespirationPerMin, decimal? WeightKg, string? Appetite, string? Note);
    /// <summary>
    /// Day and Clock give the local start time. RepeatHours together with Count expand into several
    /// tasks.
    /// </summary>
    public sealed record TaskRequest(string? Title, DateOnly? Day, string? Clock, int? RepeatHours, int? Count, string? Note, Guid? ProductId, decimal? Quantity);
    /// <summary>
    /// SkipStock true marks the task done without withdrawing stock.
    /// </summary>
    public sealed record DoneRequest(string? Note, bool? SkipStock);
    /// <summary>
    /// CreateInvoice has to be exactly true for an invoice to be issued.
    /// </summary>
    public sealed record DischargeRequest(string? Note, bool? CreateInvoice);
}
