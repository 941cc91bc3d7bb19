/*
 * Exposes HTTP endpoints for cash registers and their ledger: listing registers with day
 * summaries, a filtered ledger with running balances, creating, editing and archiving registers,
 * manual entries, transfers between registers, and end-of-day counts. Every balance is derived by
 * summing the signed Amount of a register's CashEntry rows rather than being stored, so incoming
 * money is positive and outgoing money is negative. Register create and edit share ApplyAsync for
 * validation, and "today" is always computed from UTC shifted by Seed.Istanbul.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using static WELVOLIA.Api.AuthExtensions;

namespace WELVOLIA.Api.Endpoints;

/// <summary>Kasalar ve çoklu ödeme: kasa adı, türü (Nakit/POS/Banka) ve bu kasanın üzerinden geçen ödeme yöntemleri.</summary>
public static class CashEndpoints
{
    /// <summary>Kasa türleri.</summary>
    public static readonly string[] Kinds = ["Nakit", "POS", "Banka"];

    /// <summary>Bir kasada seçilebilen ödeme yöntemleri.</summary>
    public static readonly string[] PaymentMethods = ["Nakit", "Kart", "Havale"];

    /// <summary>
    /// The local calendar day, computed by adding the Seed.Istanbul offset to the current UTC time.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);

    /// <summary>
    /// Converts a local day to the UTC instant at which it starts by subtracting the same offset,
    /// so [DayStartUtc(d), DayStartUtc(d+1)) covers exactly one local day.
    /// </summary>
    private static DateTime DayStartUtc(DateOnly day) => day.ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;

    /// <summary>
    /// Shapes one entry for the response; an entry whose register is not in the names map gets an
    /// empty registerName instead of throwing.
    /// </summary>
    private static object EntryShape(CashEntry e, Dictionary<Guid, string> names) =>
        new
        {
            id = e.Id,
            registerId = e.RegisterId,
            registerName = names.GetValueOrDefault(e.RegisterId, ""),
            at = e.AtUtc,
            amount = e.Amount,
            kind = e.Kind,
            note = e.Note,
            user = e.UserName,
        };

    public static void MapCash(this RouteGroupBuilder api)
    {
        // EnsureRegistersAsync runs with Guid.Empty when there is no tenant, and it is saved only
        // if it actually changed something. All entries are loaded into memory, but only the 200
        // newest closings are.
        api.MapGet("/cash", async (AppDbContext db, ICurrentUser current) =>
        {
            var registers = await db.EnsureRegistersAsync(current.TenantId ?? Guid.Empty);
            if (db.ChangeTracker.HasChanges()) await db.SaveChangesAsync();
            var today = Today;
            var from = DayStartUtc(today);
            var to = from.AddDays(1);

            var entries = await db.CashEntries.ToListAsync();
            var closings = await db.CashClosings.OrderByDescending(c => c.AtUtc).Take(200).ToListAsync();
            var names = registers.ToDictionary(r => r.Id, r => r.Name);

            // Artış (gelir) bu kasaya, azalış (masraf/devir) bu kasadan düşer; gün özeti buna göre.
            var cards = registers.OrderBy(r => Array.IndexOf(Kinds, r.Kind)).ThenBy(r => r.Name).Select(r =>
            {
                // The day window is [from, to), so an entry stamped exactly at the next local
                // midnight counts for tomorrow.
                var registerEntries = entries.Where(e => e.RegisterId == r.Id).ToList();
                var today = registerEntries.Where(e => e.AtUtc >= from && e.AtUtc < to).ToList();
                // Closings are already sorted newest first, so this is the latest closing among
                // the 200 loaded; todayClosed is true only if that closing's Day is the current
                // local day.
                var lastClosing = closings.FirstOrDefault(c => c.RegisterId == r.Id);
                return new
                {
                    id = r.Id,
                    name = r.Name,
                    kind = r.Kind,
                    methods = r.Methods.Split('|', StringSplitOptions.RemoveEmptyEntries),
                    version = r.Version,
                    balance = registerEntries.Sum(e => e.Amount),
                    todayIn = today.Where(e => e.Amount > 0).Sum(e => e.Amount),
                    todayOut = -today.Where(e => e.Amount < 0).Sum(e => e.Amount),
                    todayCount = today.Count,
                    lastClosing = lastClosing is null ? null : new
                    {
                        day = lastClosing.Day,
                        counted = lastClosing.Counted,
                        difference = lastClosing.Difference,
                        user = lastClosing.UserName,
                        at = lastClosing.AtUtc,
                    },
                    todayClosed = lastClosing is not null && lastClosing.Day == Today,
                };
            }).ToList();

            // The 40 newest entries across all registers; entries with the same AtUtc are ordered
            // by CreatedAtUtc.
            var recent = entries.OrderByDescending(e => e.AtUtc).ThenByDescending(e => e.CreatedAtUtc)
                .Take(40).Select(e => EntryShape(e, names));

            // The first 15 of the already newest-first closings list.
            var lastClosings = closings.Take(15).Select(c => new
            {
                id = c.Id,
                registerId = c.RegisterId,
                registerName = names.GetValueOrDefault(c.RegisterId, ""),
                day = c.Day,
                expected = c.Expected,
                counted = c.Counted,
                difference = c.Difference,
                note = c.Note,
                user = c.UserName,
                at = c.AtUtc,
            });

            // Totals are summed from the cards; for example, cashBalance adds only registers whose
            // kind is "Nakit". Registers are ordered Nakit, POS, Banka, and a kind outside Kinds
            // gets index -1 and sorts first.
            return Results.Ok(new
            {
                registers = cards,
                kinds = Kinds,
                methods = PaymentMethods,
                totals = new
                {
                    balance = cards.Sum(r => r.balance),
                    cashBalance = cards.Where(r => r.kind == "Nakit").Sum(r => r.balance),
                    todayIn = cards.Sum(r => r.todayIn),
                    todayOut = cards.Sum(r => r.todayOut),
                },
                recent,
                closings = lastClosings,
            });
        }).Requires("finance.view");

        // Both dates are optional local days and both are inclusive; a range whose start comes
        // after its end is rejected.
        api.MapGet("/cash/entries", async (AppDbContext db, Guid? registerId, DateOnly? from, DateOnly? to) =>
        {
            if (from is { } f && to is { } t && f > t) return Bad("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
            // Names are loaded without an archive filter, so entries of archived registers still
            // show their register name.
            var names = await db.CashRegisters.ToDictionaryAsync(r => r.Id, r => r.Name);
            var all = (await db.CashEntries.ToListAsync())
                .Where(e => !registerId.HasValue || e.RegisterId == registerId)
                .OrderBy(e => e.AtUtc).ThenBy(e => e.CreatedAtUtc).ToList();
            // The end bound is the start of the day after `to`, which makes `to` inclusive.
            DateTime? start = from is { } a ? DayStartUtc(a) : null;
            DateTime? end = to is { } b ? DayStartUtc(b.AddDays(1)) : null;
            // Opening is everything before the window. For example, with an opening of 1000 and
            // shown entries of +200 and then -50, the balances are 1200 and 1150, and net is 1150.
            var opening = start.HasValue ? all.Where(e => e.AtUtc < start).Sum(e => e.Amount) : 0m;
            var shown = all.Where(e => (!start.HasValue || e.AtUtc >= start) && (!end.HasValue || e.AtUtc < end)).ToList();
            var running = opening;
            // The running balance is updated inside Select, so it depends on the oldest-first
            // order above. ToList forces the updates to happen before `running` is read as net.
            var rows = shown.Select(e => new
            {
                id = e.Id,
                registerId = e.RegisterId,
                registerName = names.GetValueOrDefault(e.RegisterId, ""),
                at = e.AtUtc,
                amount = e.Amount,
                kind = e.Kind,
                note = e.Note,
                user = e.UserName,
                balance = running += e.Amount,
            }).ToList();
            // The list is reversed only after the balances are computed, so each row keeps the
            // balance as of that entry.
            rows.Reverse(); // yeni → eski
            // count and the totals cover the whole window, while items is capped at the 500 newest
            // rows.
            return Results.Ok(new
            {
                opening,
                net = running,
                totalIn = shown.Where(e => e.Amount > 0).Sum(e => e.Amount),
                totalOut = -shown.Where(e => e.Amount < 0).Sum(e => e.Amount),
                count = rows.Count,
                items = rows.Take(500),
            });
        }).Requires("finance.view");

        // EnsureRegistersAsync runs first, so any default registers it adds are already tracked;
        // ApplyAsync then checks the new name against them as well.
        api.MapPost("/cash/registers", async (RegisterRequest req, AppDbContext db, ICurrentUser current) =>
        {
            await db.EnsureRegistersAsync(current.TenantId ?? Guid.Empty);
            var register = new CashRegister();
            if (await ApplyAsync(db, register, req) is { } bad) return bad;
            db.CashRegisters.Add(register);
            db.Log("Ekleme", "Kasa", register.Id, register.Name);
            await db.SaveChangesAsync();
            // Returns 201 with a location and the new register's id and name.
            return Results.Created($"/api/v1/cash/registers/{register.Id}", new { id = register.Id, register.Name });
        }).Requires("settings.manage");

        // Archived registers cannot be edited. Because ApplyAsync excludes the register's own Id,
        // keeping the same name is not a conflict.
        api.MapPatch("/cash/registers/{id:guid}", async (Guid id, RegisterRequest req, AppDbContext db) =>
        {
            var register = await db.CashRegisters.FirstOrDefaultAsync(r => r.Id == id && !r.IsArchived);
            if (register is null) return Missing("Kasa");
            if (await ApplyAsync(db, register, req) is { } bad) return bad;
            db.Log("Güncelleme", "Kasa", register.Id, register.Name);
            await db.SaveChangesAsync();
            return Results.Ok(new { id = register.Id, register.Name });
        }).Requires("settings.manage");

        // Deletion only sets IsArchived, so the register's entries and history remain.
        api.MapDelete("/cash/registers/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            var register = await db.CashRegisters.FirstOrDefaultAsync(r => r.Id == id && !r.IsArchived);
            if (register is null) return Missing("Kasa");
            var balance = (await db.CashEntries.Where(e => e.RegisterId == id).Select(e => e.Amount).ToListAsync()).Sum();
            // A register can be archived only at a zero balance; any remainder must first be moved
            // with a transfer.
            if (balance != 0m) return Conflict($"{register.Name} bakiyesi ₺{balance:N2}; önce bakiyeyi başka kasaya devredin.");
            // The count includes this register, so a value of 1 means it is the last active one.
            if (await db.CashRegisters.CountAsync(r => !r.IsArchived) <= 1) return Conflict("En az bir kasa kalmalı.");
            register.IsArchived = true;
            db.Log("Silme", "Kasa", register.Id, register.Name);
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("settings.manage");

        api.MapPost("/cash/entries", async (EntryRequest req, AppDbContext db, ICurrentUser current) =>
        {
            var register = await db.CashRegisters.FirstOrDefaultAsync(r => r.Id == req.RegisterId && !r.IsArchived);
            if (register is null) return Missing("Kasa");
            // Accepted amounts lie in (0, 10,000,000]; the sign comes from the direction, not the
            // amount.
            if (req.Amount <= 0) return Bad("Tutar sıfırdan büyük olmalı.");
            if (req.Amount > 10_000_000m) return Bad("Tutar çok büyük.");
            var direction = req.Direction;
            // Any direction other than "out" or "çıkış" is first treated as incoming and must then
            // be "in" or "giriş". A null or unknown value is therefore rejected instead of
            // defaulting to incoming.
            var isIn = direction is not ("out" or "çıkış");
            if (isIn && direction is not ("in" or "giriş")) return Bad("Hareket yönü giriş ya da çıkış olmalı.");
            // A note is required after trimming and may be at most 200 characters.
            var note = (req.Note ?? "").Trim();
            if (note.Length == 0) return Bad("Açıklama gerekli.");
            if (note.Length > 200) return Bad("Açıklama en çok 200 karakter olabilir.");
            var entry = new CashEntry
            {
                RegisterId = register.Id,
                Amount = isIn ? req.Amount : -req.Amount,
                Kind = isIn ? "Elle giriş" : "Elle çıkış",
                Note = note,
                UserName = current.UserName,
            };
            db.CashEntries.Add(entry);
            db.Log("Kasa", "Kasa", register.Id, $"{register.Name}: {entry.Kind} ₺{req.Amount:N2} · {note}");
            await db.SaveChangesAsync();
            return Results.Ok(new { id = entry.Id });
        }).Requires("finance.write");

        api.MapPost("/cash/transfers", async (TransferRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // Comparing the ids first rejects a transfer from a register to itself before any
            // query runs.
            if (req.FromId == req.ToId) return Bad("Kaynak ve hedef kasa aynı olamaz.");
            var registers = await db.CashRegisters.Where(r => !r.IsArchived && (r.Id == req.FromId || r.Id == req.ToId)).ToListAsync();
            var from = registers.FirstOrDefault(r => r.Id == req.FromId);
            var to = registers.FirstOrDefault(r => r.Id == req.ToId);
            // Both registers must exist and be active.
            if (from is null || to is null) return Missing("Kasa");
            if (req.Amount <= 0) return Bad("Tutar sıfırdan büyük olmalı.");
            var fromBalance = (await db.CashEntries.Where(e => e.RegisterId == from.Id).Select(e => e.Amount).ToListAsync()).Sum();
            // The amount may equal the source balance, which empties the source, but it may not
            // exceed it.
            if (req.Amount > fromBalance) return Bad($"{from.Name} bakiyesi yetersiz (₺{fromBalance:N2}).");
            var noteSuffix = string.IsNullOrWhiteSpace(req.Note) ? "" : " · " + req.Note.Trim();
            // Both legs share one RefId and one timestamp, so the pair can be matched. They are
            // saved in a single SaveChangesAsync, and together they net to zero across the two
            // registers.
            var refId = Guid.NewGuid();
            var at = DateTime.UtcNow;
            db.CashEntries.Add(new CashEntry
            {
                RegisterId = from.Id, AtUtc = at, Amount = -req.Amount, Kind = "Devir",
                Note = to.Name + " kasasına devir" + noteSuffix, RefType = "Devir", RefId = refId, UserName = current.UserName,
            });
            db.CashEntries.Add(new CashEntry
            {
                RegisterId = to.Id, AtUtc = at, Amount = req.Amount, Kind = "Devir",
                Note = from.Name + " kasasından devir" + noteSuffix, RefType = "Devir", RefId = refId, UserName = current.UserName,
            });
            db.Log("Kasa", "Kasa", from.Id, $"Devir: {from.Name} → {to.Name} ₺{req.Amount:N2}");
            await db.SaveChangesAsync();
            return Results.Ok(new { from = from.Name, to = to.Name, amount = req.Amount });
        }).Requires("finance.write");

        api.MapPost("/cash/closings", async (ClosingRequest req, AppDbContext db, ICurrentUser current) =>
        {
            var register = await db.CashRegisters.FirstOrDefaultAsync(r => r.Id == req.RegisterId && !r.IsArchived);
            if (register is null) return Missing("Kasa");
            // Counted is nullable so that a missing value can be told apart from an actual count
            // of zero.
            if (req.Counted is not { } counted) return Bad("Sayılan tutarı girin.");
            // Valid counts range from 0 to 100,000,000.
            if (counted < 0 || counted > 100_000_000m) return Bad("Sayılan tutar geçersiz.");
            // Beklenen tutar istekten değil, o anki defter hareketlerinden hesaplanır.
            var amounts = await db.CashEntries.Where(e => e.RegisterId == register.Id).Select(e => e.Amount).ToListAsync();
            var expected = amounts.Sum();
            // For example, if expected is 1500 and counted is 1450, the difference is -50. A note
            // is then required, and an adjusting entry of -50 marked "eksik" brings the balance to
            // 1450.
            var difference = counted - expected;
            var note = string.IsNullOrWhiteSpace(req.Note) ? null : req.Note.Trim();
            if (difference != 0m && note is null) return Bad($"Sayım farkı var (₺{difference:N2}); farkın nedenini açıklama alanına yazın.");

            // Day is the current local day, which is what the GET endpoint compares to set
            // todayClosed.
            var closing = new CashClosing
            {
                RegisterId = register.Id,
                Day = Today,
                Expected = expected,
                Counted = counted,
                Difference = difference,
                Note = note,
                UserName = current.UserName,
            };
            db.CashClosings.Add(closing);
            // When the count matches exactly, no ledger entry is written; only the closing record
            // is.
            if (difference != 0m)
            {
                // Fark, kasayı sayıma eşitleyen ayarlayıcı hareket olarak deftere de düşer.
                db.CashEntries.Add(new CashEntry
                {
                    RegisterId = register.Id,
                    Amount = difference,
                    Kind = "Sayım farkı",
                    Note = "Gün sonu sayımı: " + (difference > 0 ? "fazla" : "eksik") + " · " + note,
                    RefType = "Sayım",
                    RefId = closing.Id,
                    UserName = current.UserName,
                });
            }
            // The audit text mentions the difference only when one exists.
            db.Log("Kasa", "Kasa", register.Id, $"{register.Name} gün sonu: beklenen ₺{expected:N2}, sayılan ₺{counted:N2}{(difference != 0m ? $", fark ₺{difference:N2}" : "")}");
            await db.SaveChangesAsync();
            return Results.Ok(new { id = closing.Id, expected, counted, difference });
        }).Requires("finance.write");
    }

    /// <summary>Kasa adı + tür + ödeme yöntemlerini uygular; hata varsa dolu sonuç döner (kayıt edilmeden).</summary>
    private static async Task<IResult?> ApplyAsync(AppDbContext db, CashRegister register, RegisterRequest req)
    {
        // The name is trimmed and must be 2 to 80 characters long, while Kind must exactly match
        // one of the Kinds values. On failure the result is returned and the register is left
        // unmodified, because the fields are assigned only after every check passes.
        var name = (req.Name ?? "").Trim();
        if (name.Length < 2) return Bad("Kasa adı en az 2 karakter olmalı.");
        if (name.Length > 80) return Bad("Kasa adı en çok 80 karakter olabilir.");
        if (!Kinds.Contains(req.Kind)) return Bad("Kasa türü Nakit, POS ya da Banka olmalı.");
        // Ödeme yöntemleri önerilen setle sınırlı tutulur.
        var methods = (req.Methods ?? []).Select(m => m.Trim()).Where(PaymentMethods.Contains).Distinct().ToList();
        if (methods.Count == 0) return Bad("En az bir ödeme yöntemi seçin.");
        // Active registers saved in the database are combined with registers that have been added
        // in this context but not yet saved, so a name clash with a pending register is also
        // caught.
        var others = await db.CashRegisters.Where(r => !r.IsArchived && r.Id != register.Id).ToListAsync();
        others.AddRange(db.ChangeTracker.Entries<CashRegister>()
            .Where(e => e.State == EntityState.Added && e.Entity.Id != register.Id && !others.Contains(e.Entity))
            .Select(e => e.Entity).ToList());
        // Names are compared case-insensitively with ordinal rules, so "Merkez" and "MERKEZ" count
        // as the same name.
        if (others.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))) return Conflict($"“{name}” adlı bir kasa zaten var.");
        register.Name = name;
        register.Kind = req.Kind;
        // Methods are stored as a '|'-joined string, which the GET endpoint splits back into an
        // array.
        register.Methods = string.Join('|', methods);
        return null;
    }

    /// <summary>
    /// The request body for both creating and editing a register.
    /// </summary>
    public sealed record RegisterRequest(string Name, string Kind, string[] Methods);
    /// <summary>
    /// Direction must be "in", "giriş", "out" or "çıkış"; Amount is always positive.
    /// </summary>
    public sealed record EntryRequest(Guid RegisterId, decimal Amount, string Direction, string Note);
    /// <summary>
    /// Moves Amount from the FromId register to the ToId register.
    /// </summary>
    public sealed record TransferRequest(Guid FromId, Guid ToId, decimal Amount, string? Note);
    /// <summary>
    /// A null Counted is rejected; Note becomes required when the count differs from the ledger.
    /// </summary>
    public sealed record ClosingRequest(Guid RegisterId, decimal? Counted, string? Note);
}
