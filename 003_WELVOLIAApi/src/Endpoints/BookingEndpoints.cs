/*
 * Serves a clinic's public online booking pages and the staff screens that configure them. A
 * secret link key is matched against stored settings, and that clinic's tenant is then pinned for
 * the rest of the request. Its working hours, slot length and existing appointments give the free
 * times shown and re-checked on submit. A valid request is saved as a pending appointment with an
 * audit entry. Staff endpoints turn booking on or off, choose the bookable types and note, and
 * rotate the key.
 */
using System.Linq.Expressions;
using System.Net;
using System.Security.Cryptography;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// Çevrimiçi randevu. Kliniğe özel, gizli bir bağlantı (ClinicSetting "booking.key") bilinmedikçe
/// herkese açık uçlar çalışmaz. Her uç hız limitli; yazmada botlara karşı gizli alan tuzağı var.
/// İstek onay kuyruğuna düşer, klinik onaylayınca kesinleşir.
/// </summary>
public static partial class BookingEndpoints
{
    /// <summary>
    /// Setting keys read and written by both the public and the staff endpoints.
    /// </summary>
    public const string EnabledKey = "booking.enabled", LinkKey = "booking.key", TypesKey = "booking.types", NoteKey = "booking.note";
    /// <summary>
    /// Tags appointments created here, and limits the per-phone daily count to online requests
    /// only.
    /// </summary>
    public const string Source = "Online";

    private static readonly string[] AllTypes = ["Muayene", "Aşı", "Kontrol"];
    private static readonly string[] Species = ["Kedi", "Köpek", "Kuş", "Küçükbaş", "Büyükbaş", "Diğer"];
    /// <summary>
    /// Booking horizon in days, minimum lead time before a slot in minutes, and the most
    /// non-cancelled online requests one phone may hold for one day.
    /// </summary>
    private const int DaysAhead = 30, LeadMinutes = 120, MaxPerPhonePerDay = 2;

    public static IServiceCollection AddBookingLimits(this IServiceCollection services) => services.AddRateLimiter(options =>
    {
        // Fixed-window limiters with QueueLimit 0 reject excess calls at once instead of delaying
        // them. Rejected calls get a 429 with a JSON problem-style body.
        options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
        options.OnRejected = async (context, ct) => await context.HttpContext.Response.WriteAsJsonAsync(new { title = "Çok fazla istek", detail = "Kısa sürede çok fazla istek gönderildi. Birkaç dakika sonra yeniden deneyin.", status = StatusCodes.Status429TooManyRequests }, ct);
        // Each client key gets its own window: 120 reads per 5 minutes here, 6 writes per 10
        // minutes below.
        options.AddPolicy("booking-read", http => RateLimitPartition.GetFixedWindowLimiter(ClientKey(http), _ => new() { PermitLimit = 120, Window = TimeSpan.FromMinutes(5), QueueLimit = 0 }));
        options.AddPolicy("booking-write", http => RateLimitPartition.GetFixedWindowLimiter(ClientKey(http), _ => new() { PermitLimit = 6, Window = TimeSpan.FromMinutes(10), QueueLimit = 0 }));
    });

    /// <summary>Yerel bir vekilden gelen istekte X-Forwarded-For'daki son adres kullanılır.</summary>
    private static string ClientKey(HttpContext http)
    {
        // The forwarded header is read only when the direct peer is loopback. The last address in
        // the list, the one appended by the local proxy, becomes the rate-limit partition.
        if (http.Connection.RemoteIpAddress is { } address && IPAddress.IsLoopback(address)
            && http.Request.Headers["X-Forwarded-For"].LastOrDefault() is { Length: > 0 } forwarded)
            return forwarded.Split(',')[^1].Trim();
        // Without a remote address, every such client shares the single "bilinmiyor" partition and
        // its limit.
        return http.Connection.RemoteIpAddress?.ToString() ?? "bilinmiyor";
    }

    /// <summary>
    /// 12 random bytes become 24 lowercase hex characters, which fits the 16–64 length that
    /// ResolveAsync accepts.
    /// </summary>
    private static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    /// <summary>Bağlantıyı (anahtar) çözer → o kliniğin kodunu geçici olarak üzerine yazar, ayarlarını getirir.</summary>
    private static async Task<Clinic?> ResolveAsync(string key, AppDbContext db, CurrentUser current, CancellationToken ct)
    {
        // Keys of the wrong length are rejected before any database lookup.
        if (key.Length is < 16 or > 64) return null;
        // The query filter is bypassed because no tenant is known yet, so the link row is searched
        // across all clinics. Archived link rows do not match.
        var link = await db.Settings.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.Key == LinkKey && s.Value == key && !s.IsArchived, ct);
        if (link is null) return null;
        current.Override = link.TenantId; // bundan sonraki tüm sorgular bu kliniğin evreniyle çalışır
        // This must stay after the Override assignment so that it loads the resolved clinic's
        // settings. ToDictionaryAsync throws if two rows share a key.
        var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        // A clinic with a valid key but booking not set to "1" is treated the same as an unknown
        // key.
        if (settings.GetValueOrDefault(EnabledKey) != "1") return null;
        return new Clinic(await db.Tenants.FirstAsync(t => t.Id == link.TenantId, ct), settings);
    }

    /// <summary>Online alınabilen randevu türleri ("|" ile ayrık); ayar yoksa hepsi.</summary>
    private static string[] TypesOf(Dictionary<string, string> settings) =>
        settings.TryGetValue(TypesKey, out var types)
            ? types.Split('|', StringSplitOptions.RemoveEmptyEntries).Where(AllTypes.Contains).ToArray()
            : AllTypes;

    /// <summary>
    /// Values outside 10–120 or unparsable fall back to 30, so "5" or "abc" give 30.
    /// </summary>
    private static int SlotMinutes(Dictionary<string, string> settings) =>
        int.TryParse(settings.GetValueOrDefault("appointment.slot"), out var m) && m is >= 10 and <= 120 ? m : 30;

    /// <summary>O günün çalışma saatleri.</summary>
    private static (TimeOnly open, TimeOnly close)? HoursOf(Dictionary<string, string> settings, DateOnly day)
    {
        // Maps DayOfWeek so that Monday is 0 and Sunday is 6. Sunday (0) gives (0+6)%7 = 6, and
        // Saturday (6) gives 5.
        var weekday = ((int)day.DayOfWeek + 6) % 7;
        // Each stored value has the form "flag|open|close". By default Sunday is closed, Saturday
        // runs 09:00–14:00 and weekdays run 08:00–18:00.
        var raw = settings.GetValueOrDefault($"hours.{weekday}")
            ?? (weekday == 6 ? "0|10:00|14:00" : weekday == 5 ? "1|09:00|14:00" : "1|08:00|18:00");
        var parts = raw.Split('|');
        // The day counts as open only if the flag is "1", both times parse and close is after
        // open; otherwise null means closed.
        return parts.Length == 3 && parts[0] == "1" && TimeOnly.TryParse(parts[1], out var open) && TimeOnly.TryParse(parts[2], out var close) && close > open ? (open, close) : null;
    }

    /// <summary>
    /// Randevuya açık saatler. Geçmiş, önümüzdeki iki saat ve dolu saatler gizlenir;
    /// doluluk iptal edilmemiş ve gelinmemiş sayılmayan randevulardan bakılarak hesaplanır.
    /// Her saat için ilk boş oda (0 ya da 1) seçilir.
    /// </summary>
    private static async Task<List<(TimeOnly start, int room)>> FreeSlotsAsync(
        AppDbContext db, Dictionary<string, string> settings, DateOnly day, CancellationToken ct)
    {
        var free = new List<(TimeOnly, int)>();
        // The current local time comes from adding Seed.Istanbul to UTC, and "today" and the
        // lead-time cutoff are based on it.
        var now = DateTime.UtcNow + Seed.Istanbul;
        var today = DateOnly.FromDateTime(now);
        // Past days, days beyond the horizon and closed days return an empty list.
        if (day < today || day > today.AddDays(DaysAhead) || HoursOf(settings, day) is not { } hours) return free;
        var (open, close) = hours;
        var minutes = SlotMinutes(settings);
        // The UTC instant of local midnight for the requested day.
        var from = day.ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;
        // Looks back 8 hours before midnight so that appointments starting the previous evening
        // and running into the day still block slots. Only rooms 0 and 1 are loaded, and cancelled
        // and no-show appointments free their time.
        var taken = await db.Appointments.Where(a => a.StartUtc >= from.AddHours(-8) && a.StartUtc < from.AddDays(1) && a.Resource <= 1 && a.Status != "İptal" && a.Status != "Gelmedi")
            .Select(a => new { a.StartUtc, a.DurationMinutes, a.Resource }).ToListAsync(ct);
        // For example, if it is 09:10 now, the earliest slot is 11:10, so today's 11:00 slot is
        // skipped and 11:30 is kept.
        var earliest = now.AddMinutes(LeadMinutes);
        // The second condition stops the loop if adding minutes wraps past midnight on TimeOnly.
        // With 08:00–18:00 and 30 minutes, this yields 08:00 through 17:30.
        for (var t = open; t.AddMinutes(minutes) <= close && t.AddMinutes(minutes) > t; t = t.AddMinutes(minutes))
        {
            var startLocal = day.ToDateTime(t);
            if (startLocal < earliest) continue;
            var startUtc = startLocal - Seed.Istanbul;
            var endUtc = startUtc.AddMinutes(minutes);
            for (var room = 0; room < 2; room++)
                if (!taken.Any(b => b.Resource == room && b.StartUtc < endUtc && b.StartUtc.AddMinutes(b.DurationMinutes) > startUtc)) { free.Add((t, room)); break; }
        }
        return free;
    }

    public static void MapPublicBooking(this RouteGroupBuilder api)
    {
        api.MapGet("/public/booking/{key}", async (string key, AppDbContext db, CurrentUser current, CancellationToken ct) =>
        {
            // Unknown, short or disabled keys all give the same "missing" response.
            if (await ResolveAsync(key, db, current, ct) is not { } clinic) return AuthExtensions.Missing("Randevu sayfası");
            var today = DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);
            return Results.Ok(new
            {
                clinic = new { clinic.Tenant.Name, clinic.Tenant.Phone, clinic.Tenant.Address },
                types = TypesOf(clinic.Settings), species = Species,
                slotMinutes = SlotMinutes(clinic.Settings), note = clinic.Settings.GetValueOrDefault(NoteKey) ?? "",
                days = Enumerable.Range(0, DaysAhead + 1).Select(i => today.AddDays(i)).Select(d => new { date = d, open = HoursOf(clinic.Settings, d) is not null })
            });
        }).RequireRateLimiting("booking-read");

        api.MapGet("/public/booking/{key}/slots", async (string key, DateOnly? date, AppDbContext db, CurrentUser current, CancellationToken ct) =>
        {
            if (await ResolveAsync(key, db, current, ct) is not { } clinic) return AuthExtensions.Missing("Randevu sayfası");
            if (date is not { } day) return AuthExtensions.Bad("Tarih gerekli.");
            var free = await FreeSlotsAsync(db, clinic.Settings, day, ct);
            // Only start times are returned; the chosen room is decided again when the request is
            // posted.
            return Results.Ok(new { date = day, slots = free.Select(s => s.start.ToString("HH:mm")) });
        }).RequireRateLimiting("booking-read");

        // Randevu isteği; "Onay bekliyor" durumuyla kaydedilir.
        api.MapPost("/public/booking/{key}", async (string key, BookingRequest req, AppDbContext db, CurrentUser current, CancellationToken ct) =>
        {
            if (await ResolveAsync(key, db, current, ct) is not { } clinic) return AuthExtensions.Missing("Randevu sayfası");

            // Gizli alanı yalnız botlar doldurur; kişi bu alana dokunmaz.
            if (!string.IsNullOrEmpty(req.Website)) return Results.Ok(new { received = true });

            var pet = (req.PetName ?? "").Trim();
            var owner = (req.OwnerName ?? "").Trim();
            var note = (req.Note ?? "").Trim();
            if (pet is { Length: < 1 or > 40 }) return AuthExtensions.Bad("Hayvanınızın adını yazın.");
            if (owner is { Length: < 3 or > 60 }) return AuthExtensions.Bad("Adınızı ve soyadınızı yazın.");
            var phone = Messaging.NormalizePhone(req.Phone);
            if (phone is null) return AuthExtensions.Bad("Cep telefonunuzu 05XX XXX XX XX biçiminde yazın.");
            if (req.Consent != true) return AuthExtensions.Bad("Devam etmek için aydınlatma metnini onaylamanız gerekir.");
            if (note.Length > 300) return AuthExtensions.Bad("Not en çok 300 karakter olabilir.");
            var type = req.Type ?? "";
            if (!TypesOf(clinic.Settings).Contains(type)) return AuthExtensions.Bad("Randevu türünü seçin.");
            // An unknown or missing species is stored as "Diğer" rather than rejected.
            var species = Species.Contains(req.Species ?? "") ? req.Species! : "Diğer";

            if (req.Date is not { } day || !TimeOnly.TryParse(req.Start, out var start)) return AuthExtensions.Bad("Tarih ve saat seçin.");
            // Free slots are recomputed at submit time, so a slot taken meanwhile or now within
            // the lead time gets a conflict response.
            var free = await FreeSlotsAsync(db, clinic.Settings, day, ct);
            var slot = free.FirstOrDefault(s => s.start == start);
            if (!free.Any(s => s.start == start)) return AuthExtensions.Conflict("Seçtiğiniz saat az önce doldu ya da artık uygun değil. Lütfen başka bir saat seçin.");

            // Aynı telefonla aynı gün için günlük istek limiti (iptaller sayılmaz).
            var from = day.ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;
            // Counts online requests from the same phone whose start falls on the same local day.
            // With the limit of 2, the second request is accepted and the third is refused.
            var duplicates = await db.Appointments.CountAsync(a => a.Source == Source && a.ContactPhone == phone && a.StartUtc >= from && a.StartUtc < from.AddDays(1) && a.Status != "İptal", ct);
            if (duplicates >= MaxPerPhonePerDay) return AuthExtensions.Bad("Bu telefon numarasıyla aynı gün için zaten randevu isteği var. Değişiklik için kliniği arayın.");

            // The appointment is attached to the earliest-created branch; if none exists, the
            // default id value is used.
            var branch = await db.Branches.OrderBy(b => b.CreatedAtUtc).Select(b => b.Id).FirstOrDefaultAsync(ct);
            var appointment = new Appointment
            {
                BranchId = branch, DisplayName = pet, OwnerName = owner, Type = type, Reason = $"{species} · online randevu isteği",
                StartUtc = day.ToDateTime(start) - Seed.Istanbul, DurationMinutes = SlotMinutes(clinic.Settings), Resource = slot.room,
                Status = "Onay bekliyor", Notes = note.Length > 0 ? note : null, ContactPhone = phone, Source = Source
            };
            db.Appointments.Add(appointment);
            // The audit row is added before saving, so the appointment and its audit row are
            // stored together in one SaveChangesAsync call.
            db.Audit.Add(new AuditEntry { TenantId = clinic.Tenant.Id, UserName = "Online randevu", Action = "Ekleme", EntityType = "Randevu", EntityId = appointment.Id.ToString(), Summary = $"{pet} · {day:dd.MM.yyyy} {start:HH\\:mm} · {type} · onay bekliyor" });
            await db.SaveChangesAsync(ct);
            // The reference shown to the visitor is the first 8 hex digits of the appointment id,
            // in upper case.
            return Results.Ok(new { received = true, reference = appointment.Id.ToString("N")[..8].ToUpperInvariant(), date = day, start = start.ToString("HH:mm"), type, message = "İsteğiniz kliniğe iletildi. Randevunuz, klinik onayladığında kesinleşir." });
        }).RequireRateLimiting("booking-write");
    }

    /// <summary>
    /// Every field is nullable, and the POST handler checks each one.
    /// </summary>
    public sealed record BookingRequest(DateOnly? Date, string? Start, string? Type, string? PetName, string? Species, string? OwnerName, string? Phone, string? Note, bool? Consent, string? Website);

    public static void MapBookingSettings(this RouteGroupBuilder api)
    {
        api.MapGet("/booking/settings", async (AppDbContext db) =>
        {
            var s = await db.Settings.ToDictionaryAsync(x => x.Key, x => x.Value);
            var enabled = s.GetValueOrDefault(EnabledKey) == "1";
            var key = s.GetValueOrDefault(LinkKey);
            // The link is a relative path built from the key, and it is null until a key exists.
            return Results.Ok(new { enabled, key, link = key is null ? null : $"/randevu-al/{key}", types = TypesOf(s), allTypes = AllTypes, note = s.GetValueOrDefault(NoteKey) ?? "", slotMinutes = SlotMinutes(s), daysAhead = DaysAhead, leadMinutes = LeadMinutes });
        }).Requires("settings.manage");

        api.MapPut("/booking/settings", async (SettingsRequest req, AppDbContext db) =>
        {
            var current = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value);
            if (req.Enabled is { } enabled)
            {
                // Enabling booking for the first time creates a key; disabling keeps the existing
                // key.
                if (enabled && current.GetValueOrDefault(LinkKey) is null) await Upsert(db, LinkKey, NewKey());
                await Upsert(db, EnabledKey, enabled ? "1" : "0");
            }
            // Duplicates and unknown names are removed. An empty array is stored as an empty
            // value, which leaves no type bookable.
            if (req.Types is not null) await Upsert(db, TypesKey, string.Join("|", req.Types.Distinct().Where(AllTypes.Contains)));
            if (req.Note is not null) await Upsert(db, NoteKey, req.Note.Trim());
            // The log entry is written on every call, even when no field changed.
            db.Log("Güncelleme", "Online randevu", "-", "Randevu bağlantısı ve açık türleri güncellendi");
            await db.SaveChangesAsync();
            // Reads the settings again after saving, so the response shows the stored state.
            return await GetCurrent(db);
        }).Requires("settings.manage");

        api.MapPost("/booking/settings/new-link", async (AppDbContext db) =>
        {
            // Overwriting the key means lookups in ResolveAsync no longer match the previous
            // value.
            await Upsert(db, LinkKey, NewKey());
            db.Log("Güncelleme", "Online randevu", "-", "Randevu bağlantısı yenilendi");
            await db.SaveChangesAsync();
            return await GetCurrent(db); // eski bağlantı geçersiz sayılır
        }).Requires("settings.manage");
    }

    private static async Task<IResult> GetCurrent(AppDbContext db)
    {
        var s = await db.Settings.ToDictionaryAsync(x => x.Key, x => x.Value);
        var enabled = s.GetValueOrDefault(EnabledKey) == "1";
        var key = s.GetValueOrDefault(LinkKey);
        return Results.Ok(new { enabled, key, link = key is null ? null : $"/randevu-al/{key}", types = TypesOf(s), allTypes = AllTypes, note = s.GetValueOrDefault(NoteKey) ?? "", slotMinutes = SlotMinutes(s), daysAhead = DaysAhead, leadMinutes = LeadMinutes });
    }

    /// <summary>
    /// Only stages the change; the caller must call SaveChangesAsync. An unchanged value is not
    /// assigned, so the row is not marked as modified.
    /// </summary>
    private static async Task Upsert(AppDbContext db, string key, string value)
    {
        var row = await db.Settings.FirstOrDefaultAsync(x => x.Key == key);
        if (row is null) db.Settings.Add(new ClinicSetting { Key = key, Value = value });
        else if (row.Value != value) row.Value = value;
    }

    public sealed record SettingsRequest(bool? Enabled, string[]? Types, string? Note);
    /// <summary>
    /// A resolved tenant with its full settings dictionary, passed to the helpers that read hours,
    /// types and slot length.
    /// </summary>
    private sealed record Clinic(Tenant Tenant, Dictionary<string, string> Settings);
}
