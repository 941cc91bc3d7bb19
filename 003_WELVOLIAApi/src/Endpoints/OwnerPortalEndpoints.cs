/*
 * Manages a per-owner secret key that opens a read-only public page about that owner's animals.
 * The staff routes on the secured group read, create or renew, and close the link. Renewing
 * archives the previous link and adds a new one with a fresh random key, logging the change in the
 * same save. The public route finds an unarchived link by key across query filters and sets the
 * current user's tenant override to the link's tenant. It then loads the owner, clinic, animals
 * and related records, stamps the link's last-seen time, and returns a trimmed projection.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

// Sahip paneli.
public static class OwnerPortalEndpoints
{
    /// <summary>
    /// Produces 16 random bytes as 32 lowercase hex characters, which falls inside the 24–64 length
    /// window that the public route accepts.
    /// </summary>
    static string NewKey() =>
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Both branches return the same field set, so clients read one format; a null link yields
    /// active=false with every other field null.
    /// </summary>
    static object Shape(OwnerPortalLink? link) =>
        link is null
            ? new { active = false, key = (string?)null, createdAt = (DateTime?)null, lastSeenAt = (DateTime?)null }
            : new { active = true, key = link.Key, createdAt = (DateTime?)link.CreatedAtUtc, lastSeenAt = link.LastSeenUtc };

    public static void MapOwnerPortal(this RouteGroupBuilder secured)
    {
        // Returns the missing-owner result when the owner does not exist; otherwise it returns the
        // shaped first link stored for that owner.
        secured.MapGet("/owners/{id:guid}/portal", async (Guid id, AppDbContext db) =>
        {
            if (!await db.Owners.AnyAsync(o => o.Id == id)) return AuthExtensions.Missing("Sahip");
            return Results.Ok(Shape(await db.OwnerPortalLinks.FirstOrDefaultAsync(l => l.OwnerId == id)));
        });

        // renew comes from the request and may be absent. Only an explicit true replaces an
        // existing link; null or false returns the current link unchanged.
        secured.MapPost("/owners/{id:guid}/portal", async (Guid id, bool? renew, AppDbContext db) =>
        {
            var owner = await db.Owners.FirstOrDefaultAsync(o => o.Id == id);
            if (owner is null) return AuthExtensions.Missing("Sahip");

            var current = await db.OwnerPortalLinks.FirstOrDefaultAsync(l => l.OwnerId == id);
            // Mevcut bağlantı varsa ve yenilenmiyorsa olduğu gibi kalsın.
            if (current is not null && renew != true) return Results.Ok(Shape(current));

            // The old row is archived rather than removed. The public route rejects archived keys,
            // so the old key stops working once this change is saved.
            if (current is not null) current.IsArchived = true; // eski bağlantı geçersiz kılınır
            var fresh = new OwnerPortalLink { OwnerId = id, Key = NewKey() };
            db.OwnerPortalLinks.Add(fresh);
            // The log action depends on whether a link already existed. The archive flag, the new
            // link and the log entry are all persisted by the single save that follows.
            db.Log(current is null ? "Ekleme" : "Güncelleme", "Sahip sayfası", id, owner.FullName + " için sahip sayfası bağlantısı " + (current is null ? "oluşturuldu" : "yenilendi"));
            await db.SaveChangesAsync();
            return Results.Ok(Shape(fresh));
        }).Requires("records.write");

        // Can be called repeatedly. It archives and saves only when a link exists, and always
        // answers with the inactive shape.
        secured.MapDelete("/owners/{id:guid}/portal", async (Guid id, AppDbContext db) =>
        {
            var owner = await db.Owners.FirstOrDefaultAsync(o => o.Id == id);
            if (owner is null) return AuthExtensions.Missing("Sahip");
            var current = await db.OwnerPortalLinks.FirstOrDefaultAsync(l => l.OwnerId == id);
            if (current is not null)
            {
                current.IsArchived = true;
                db.Log("Silme", "Sahip sayfası", id, owner.FullName + " için sahip sayfası kapatıldı");
                await db.SaveChangesAsync();
            }
            return Results.Ok(Shape(null));
        }).Requires("records.write");
    }

    // Sahibin kendi sayfası. Girişi gerektirmez; gizli anahtarın kendisi kimlik kabul edilir.
    public static void MapPublicOwnerPortal(this RouteGroupBuilder api)
    {
        api.MapGet("/public/owner/{key}", async (string key, AppDbContext db,
                CurrentUser current, CancellationToken ct) =>
        {
            // Rejects keys of implausible length before touching the database; keys from NewKey
            // are 32 characters.
            if (key.Length is < 24 or > 64) return AuthExtensions.Missing("Sayfa");
            var link = await db.OwnerPortalLinks.IgnoreQueryFilters()
                .FirstOrDefaultAsync(l => l.Key == key && !l.IsArchived, ct);
            if (link is null) return AuthExtensions.Missing("Sayfa");
            // The override is set only after a valid link is found, before the owner, clinic and
            // animal data are read.
            current.Override = link.TenantId;

            var owner = await db.Owners.FirstOrDefaultAsync(o => o.Id == link.OwnerId, ct);
            if (owner is null) return AuthExtensions.Missing("Sayfa");
            // FirstAsync throws if the link's tenant row does not exist.
            var clinic = await db.Tenants.FirstAsync(t => t.Id == link.TenantId, ct);

            // Local today is UTC plus the Seed.Istanbul offset. It is used for the vaccine day
            // counts: a vaccine due two days after today gives days=2, and an overdue one gives a
            // negative number.
            var today = DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);
            var animals = await db.Animals.Where(a => a.OwnerId == owner.Id).OrderBy(a => a.Name).ToListAsync(ct);
            var ids = animals.Select(a => a.Id).ToList();

            var vaccines = await db.Vaccinations.Where(v => ids.Contains(v.AnimalId)).ToListAsync(ct);
            var weights = await db.Weights.Where(w => ids.Contains(w.AnimalId)).ToListAsync(ct);
            var visits = await db.Examinations.Where(e => ids.Contains(e.AnimalId) && e.CompletedAtUtc != null)
                .Select(e => new { e.AnimalId, e.CompletedAtUtc }).ToListAsync(ct);
            var now = DateTime.UtcNow;
            // Keeps appointments that started up to one hour ago or later and have one of the
            // three listed statuses. Appointments without an animal are excluded.
            var appointments = await db.Appointments
                .Where(a => a.AnimalId != null && ids.Contains(a.AnimalId.Value) && a.StartUtc >= now.AddHours(-1) &&
                            (a.Status == "Planlandı" || a.Status == "Onay bekliyor" || a.Status == "Bekliyor"))
                .OrderBy(a => a.StartUtc).Select(a => new { a.AnimalId, a.StartUtc, a.Type, a.Status }).ToListAsync(ct);

            // Çevrimiçi randevu açıksa randevu anahtarı da sayfaya verilir.
            var booking = await db.Settings.Where(s => s.Key == "booking.enabled" || s.Key == "booking.key")
                .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
            // The booking key is exposed only when the enabled setting is exactly "1"; otherwise
            // it is null.
            var bookingKey = booking.GetValueOrDefault("booking.enabled") == "1"
                ? booking.GetValueOrDefault("booking.key") : null;

            // Every successful view updates the last-seen time shown to staff through Shape.
            link.LastSeenUtc = now;
            await db.SaveChangesAsync(ct);

            return Results.Ok(new
            {
                clinic = new { clinic.Name, clinic.Phone, clinic.Address },
                owner = new { firstName = owner.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "" },
                bookingKey,
                pets = animals.Select(a =>
                {
                    // En son kayıtlı tartım.
                    var lastWeight = weights.Where(w => w.AnimalId == a.Id).OrderByDescending(w => w.MeasuredOn).FirstOrDefault();
                    // Max over a nullable selector returns null when the animal has no completed
                    // examination, which leaves lastVisitOn null.
                    var lastVisit = visits.Where(v => v.AnimalId == a.Id).Max(v => v.CompletedAtUtc);
                    // due lists unapplied vaccines that have a due date, soonest first. applied
                    // lists the six most recent applications. Appointment start times are marked
                    // as UTC kind so that serialization reports them as UTC.
                    return new
                    {
                        a.Id, a.Name, a.Species, a.Breed, a.Sex,
                        a.BirthDate, weightKg = lastWeight?.WeightKg, weightOn = lastWeight?.MeasuredOn,
                        lastVisitOn = lastVisit is null ? (DateOnly?)null : DateOnly.FromDateTime(lastVisit.Value + Seed.Istanbul),
                        due = vaccines.Where(v => v.AnimalId == a.Id && v.AppliedOn == null && v.DueOn != null)
                            .OrderBy(v => v.DueOn).Select(v => new { name = v.VaccineName, dueOn = v.DueOn, days = v.DueOn!.Value.DayNumber - today.DayNumber }),
                        applied = vaccines.Where(v => v.AnimalId == a.Id && v.AppliedOn != null)
                            .OrderByDescending(v => v.AppliedOn).Take(6).Select(v => new { name = v.VaccineName, appliedOn = v.AppliedOn }),
                        appointments = appointments.Where(p => p.AnimalId == a.Id)
                            .Select(p => new { start = DateTime.SpecifyKind(p.StartUtc, DateTimeKind.Utc), p.Type, p.Status }),
                    };
                }),
            });
        }).RequireRateLimiting("booking-read");
    }
}
