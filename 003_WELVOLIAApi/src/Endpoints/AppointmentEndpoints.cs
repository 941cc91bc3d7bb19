/*
 * Maps the appointment HTTP endpoints: a day listing with month markers and status counts,
 * creation with validation and a same-room overlap check, and an update route. Times are stored as
 * UTC and shifted by the Seed.Istanbul offset both ways: ToUtc subtracts it from a local date and
 * time, and Shape adds it back when building the client object. Creation builds the entity first,
 * runs Clash against stored rows, and only then adds and saves it.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using static WELVOLIA.Api.AuthExtensions;

namespace WELVOLIA.Api.Endpoints;

/// <summary>Randevular — gerçek verinin tutulduğu yer.</summary>
public static partial class AppointmentEndpoints
{
    /// Tarih + saat → UTC (TR = UTC+3; yaz saati yok).
    private static DateTime ToUtc(DateOnly day, TimeOnly time) => day.ToDateTime(time) - Seed.Istanbul;

    /// İstemcinin beklediği biçim; `notice` kaydın ardından oluşan bir uyarıysa eklenir.
    public static object Shape(Appointment a) => Shape(a, null);
    /// <summary>
    /// Values from the linked patient and owner win over the copies stored on the appointment, so a
    /// renamed patient shows its current name; the stored copies cover appointments entered without
    /// a linked patient.
    /// </summary>
    public static object Shape(Appointment a, string? notice)
    {
        var local = a.StartUtc + Seed.Istanbul;
        return new
        {
            id = a.Id,
            date = DateOnly.FromDateTime(local),
            start = local.ToString("HH:mm"),
            durationMinutes = a.DurationMinutes,
            resource = a.Resource,
            type = a.Type,
            reason = a.Reason,
            status = a.Status,
            notes = a.Notes,
            version = a.Version,
            // Görüntülenen ad: randevudaki ya da kayıttaki hasta adı (eski kayıtlar için de dolu).
            displayName = a.Animal?.Name ?? a.DisplayName,
            ownerName = a.Animal?.Owner?.FullName ?? a.OwnerName,
            animalId = a.AnimalId,
            photoKey = a.Animal?.PhotoKey,
            tone = a.Animal?.Tone,
            phone = a.Animal?.Owner?.Phone ?? a.ContactPhone,
            source = a.Source,
            notice,
        };
    }

    public static void MapAppointments(this RouteGroupBuilder api)
    {
        api.MapGet("/appointments", async (AppDbContext db, DateOnly? date) =>
        {
            // With no date parameter the current local day is used (UTC now plus the offset), and
            // [from, to) is that local day expressed in UTC.
            var day = date ?? DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);
            var from = ToUtc(day, TimeOnly.MinValue);
            var to = from.AddDays(1);

            var list = await db.Appointments
                .Include(a => a.Animal).ThenInclude(a => a!.Owner)
                .Where(a => a.StartUtc >= from && a.StartUtc < to)
                .OrderBy(a => a.StartUtc)
                .ToListAsync();

            // Ay takvimindeki noktalar için o ayın başlangıçları (iptal edilenler hariç).
            var monthFrom = ToUtc(new DateOnly(day.Year, day.Month, 1), TimeOnly.MinValue);
            // Both bounds are local midnight on the 1st, of this month and of the next, so the
            // half-open range covers exactly the local month.
            var monthTo = ToUtc(new DateOnly(day.Year, day.Month, 1).AddMonths(1), TimeOnly.MinValue);
            var monthStarts = await db.Appointments
                .Where(a => a.StartUtc >= monthFrom && a.StartUtc < monthTo && a.Status != "İptal")
                .Select(a => a.StartUtc)
                .ToListAsync();

            // markedDays shifts each start back to local time and keeps distinct day-of-month
            // numbers in ascending order. The counts cover only the listed day: total leaves out
            // cancelled rows and planned groups three statuses, so the parts need not add up to
            // total.
            return Results.Ok(new
            {
                date = day,
                items = list.Select(Shape),
                // TR gününe göre çakıştırılır — UTC'de de aynı gün sınırına oturur.
                markedDays = monthStarts.Select(s => (s + Seed.Istanbul).Day).Distinct().Order(),
                counts = new
                {
                    total = list.Count(a => a.Status != "İptal"),
                    done = list.Count(a => a.Status == "Tamamlandı"),
                    pending = list.Count(a => a.Status == "Onay bekliyor"),
                    planned = list.Count(a => a.Status is "Planlandı" or "Bekliyor" or "Muayenede"),
                },
            });
        });

        api.MapPost("/appointments", async (AppointmentRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // Duration defaults to 30 and room to 0 before the inclusive range checks: 5 and 480
            // minutes pass, 4 and 481 fail, and rooms 0 to 2 pass.
            if (req.Date is not { } day || !TimeOnly.TryParse(req.Start, out var time))
                return Bad("Tarih ve saat gerekli.");
            var minutes = req.DurationMinutes ?? 30;
            var resource = req.Resource ?? 0;
            if (minutes < 5 || minutes > 480) return Bad("Süre 5 dakika ile 8 saat arasında olmalı.");
            if (resource < 0 || resource > 2) return Bad("Geçersiz oda / kaynak.");

            Animal? animal = null;
            // A given AnimalId must exist. Without one, a non-blank typed name is required, which
            // is why DisplayName can be dereferenced below.
            if (req.AnimalId is { } animalId)
            {
                animal = await db.Animals.Include(a => a.Owner).FirstOrDefaultAsync(a => a.Id == animalId);
                if (animal is null) return Missing("Hasta");
            }
            else if (string.IsNullOrWhiteSpace(req.DisplayName)) return Bad("Bir hasta seçin ya da ad yazın.");

            // A status not found in AppointmentStatus.All falls back to Planlandı.
            var appt = new Appointment
            {
                BranchId = current.BranchId ?? Guid.Empty,
                AnimalId = animal?.Id,
                DisplayName = animal?.Name ?? req.DisplayName!.Trim(),
                OwnerName = animal?.Owner?.FullName ?? req.OwnerName?.Trim() ?? "",
                Type = req.Type ?? "Muayene",          // boşluk kalmaz — etiket her zaman gösterilir
                Reason = req.Reason?.Trim() ?? "",    // kısa not: "Aşı (Karma)"
                StartUtc = ToUtc(day, time),
                DurationMinutes = minutes,
                Resource = resource,
                Status = AppointmentStatus.All.Contains(req.Status ?? "") ? req.Status! : "Planlandı",
                Notes = req.Notes?.Trim(),
            };

            // Aynı odada çakışma — uyarı metniyle birlikte döner (kayıt yapılmaz).
            var clash = await Clash(db, appt);
            // The check runs before Add, so on a clash nothing is tracked or saved.
            if (clash is not null) return Conflict(clash);

            db.Appointments.Add(appt);
            db.Log("Ekleme", "Randevu", appt.Id, $"{appt.DisplayName} · {req.Date:dd.MM.yyyy} {req.Start} · {appt.Type}");
            await db.SaveChangesAsync();
            appt.Animal = animal;   // Shape adı & sahibi buradan alıyor
            return Results.Created($"/api/v1/appointments/{appt.Id}", Shape(appt));
        }).Requires("appointments.write");

        api.MapPatch("/appointments/{id:guid}", UpdateAppointment).Requires("appointments.write");
    }

    private static async Task<string?> Clash(AppDbContext db, Appointment appt)
    {
        // The query takes same-room rows starting from eight hours (the longest allowed duration)
        // before this start up to its end, so every possible overlap is fetched. The exact test
        // then runs in memory on EndUtc with exclusive ends, so an appointment ending exactly at
        // this start does not clash. Rows with status İptal or Gelmedi, and the appointment
        // itself, are ignored.
        var from = appt.StartUtc.AddHours(-8);   // en uzun randevu 8 saat sürebilir
        var to = appt.EndUtc;
        var other = (await db.Appointments
            .Where(a => a.Id != appt.Id && a.Resource == appt.Resource && a.StartUtc >= from && a.StartUtc < to
                        && a.Status != "İptal" && a.Status != "Gelmedi")
            .ToListAsync())
            .FirstOrDefault(a => a.StartUtc < appt.EndUtc && a.EndUtc > appt.StartUtc);
        if (other is null) return null;
        var s = other.StartUtc + Seed.Istanbul;
        return $"Bu saatte aynı odada başka bir randevu var: {other.DisplayName}, {s:HH\\:mm}–{s.AddMinutes(other.DurationMinutes):HH\\:mm}.";
    }
    /// <summary>
    /// Every field is nullable, so the endpoint rather than binding chooses defaults and error
    /// messages.
    /// </summary>
    public sealed record AppointmentRequest(
        DateOnly? Date, string? Start, int? DurationMinutes, int? Resource,
        Guid? AnimalId, string? DisplayName, string? OwnerName, string? Type, string? Reason,
        string? Status, string? Notes, long? Version);
}
