/*
 * Applies a partial edit to one appointment. Fields missing from the request keep their stored
 * values, and the start is rebuilt from a local date and time. Duration, room, status and room
 * clashes are checked before anything is saved. The booking notice is sent only after the save
 * succeeds, using ToUtc, Clash and Shape from elsewhere in the partial class.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using static WELVOLIA.Api.AuthExtensions;

namespace WELVOLIA.Api.Endpoints;

public static partial class AppointmentEndpoints
{
    /// <summary>
    /// Randevu düzenleme: boş alanlar değişmez. Online randevu "Onay bekliyor"dan çıkınca sahibine
    /// onay/ret iletisi gider; sonucu yanıtta <c>notice</c> olarak döner.
    /// </summary>
    private static async Task<IResult> UpdateAppointment(Guid id, AppointmentRequest req, AppDbContext db, ICurrentUser current,
        MessageSenders senders, CancellationToken ct)
    {
        var appt = await db.Appointments.Include(a => a.Animal).ThenInclude(a => a!.Owner).FirstOrDefaultAsync(a => a.Id == id, ct);
        if (appt is null) return Missing("Randevu");
        // The client's Version replaces the tracked original value, so the save compares against
        // what the client last saw rather than what was just loaded.
        if (req.Version is { } version) db.Entry(appt).Property(a => a.Version).OriginalValue = version;

        // StartUtc is shifted by Seed.Istanbul to local wall time; a request with only Start keeps
        // the stored day, and one with only Date keeps the stored time.
        var local = appt.StartUtc + Seed.Istanbul;
        var day = req.Date ?? DateOnly.FromDateTime(local);
        var time = TimeOnly.FromDateTime(local);
        // A Start that does not parse is rejected instead of silently keeping the old time.
        if (req.Start is not null && !TimeOnly.TryParse(req.Start, out time)) return Bad("Tarih ve saat gerekli.");
        var minutes = req.DurationMinutes ?? appt.DurationMinutes;
        var resource = req.Resource ?? appt.Resource;
        // Example: 4 or 481 minutes is rejected and 480 (8 hours) is accepted; the resource must
        // be 0, 1 or 2.
        if (minutes < 5 || minutes > 480) return Bad("Süre 5 dakika ile 8 saat arasında olmalı.");
        if (resource < 0 || resource > 2) return Bad("Geçersiz oda / kaynak.");
        if (req.Status is not null && !AppointmentStatus.All.Contains(req.Status)) return Bad("Geçersiz randevu durumu.");

        // Choosing another animal copies its name and owner name into the appointment; the old
        // owner name stays if the animal has no owner.
        if (req.AnimalId is { } animalId && animalId != appt.AnimalId)
        {
            var animal = await db.Animals.Include(a => a.Owner).FirstOrDefaultAsync(a => a.Id == animalId, ct);
            if (animal is null) return Missing("Hasta");
            appt.AnimalId = animal.Id; appt.Animal = animal;
            appt.DisplayName = animal.Name; appt.OwnerName = animal.Owner?.FullName ?? appt.OwnerName;
        }
        else if (appt.AnimalId is null)
        {
            // Free-text names can be edited only on appointments with no linked animal.
            if (!string.IsNullOrWhiteSpace(req.DisplayName)) appt.DisplayName = req.DisplayName.Trim();
            if (req.OwnerName is not null) appt.OwnerName = req.OwnerName.Trim();
        }

        // Read before the status is overwritten so a move out of "Onay bekliyor" can be detected
        // after saving.
        var wasPending = appt.Status == "Onay bekliyor";
        appt.StartUtc = ToUtc(day, time);
        appt.DurationMinutes = minutes;
        appt.Resource = resource;
        if (req.Type is not null) appt.Type = req.Type;
        if (req.Reason is not null) appt.Reason = req.Reason.Trim();
        if (req.Notes is not null) appt.Notes = req.Notes.Trim();
        if (req.Status is not null) appt.Status = req.Status;

        // İptal edilen ya da gelmeyen randevu odayı bırakır; ötekiler çakışma sınamasından geçer.
        if (appt.Status is not ("İptal" or "Gelmedi") && await Clash(db, appt) is { } clash) return Conflict(clash);

        db.Log("Güncelleme", "Randevu", appt.Id, $"{appt.DisplayName} · {day:dd.MM.yyyy} {time:HH\\:mm} · {appt.Status}");
        await db.SaveChangesAsync(ct);

        string? notice = null;
        // The notice is an approval unless the new status is "İptal", and its result is returned
        // in the response.
        if (wasPending && appt.Status != "Onay bekliyor")
            notice = await Messaging.SendBookingNoticeAsync(db, senders, appt, appt.Status != "İptal", current.UserName ?? "", ct);
        return Results.Ok(Shape(appt, notice));
    }
}
