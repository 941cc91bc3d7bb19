/*
 * Enforces a device-seat limit on the versioned API. A middleware sends remote requests on guarded
 * paths through SeatService.AdmitAsync and answers a refusal with a 403 JSON body, and route sets
 * let devices join and let administrators list or release seats. UseSeats has to run before the
 * guarded endpoints, or refused devices would still reach them. Releasing a seat marks the row
 * removed and calls SeatService.Forget, so the service hears of the removal as well as the
 * database.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

public static class SeatExtensions
{
    public static void UseSeats(this WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            var p = ctx.Request.Path;

            // Only /api/v1 paths are checked. Public, ingest and other license paths are skipped,
            // but /api/v1/license/devices is checked.
            if (p.StartsWithSegments("/api/v1") &&
                !p.StartsWithSegments("/api/v1/public") &&
                !p.StartsWithSegments("/api/v1/ingest") &&
                (!p.StartsWithSegments("/api/v1/license") ||
                 p.StartsWithSegments("/api/v1/license/devices")))
            {
                var seats = ctx.RequestServices.GetRequiredService<SeatService>();
                // Local requests skip the seat check and never take a seat.
                if (seats.IsRemote(ctx))
                {
                    var db = ctx.RequestServices.GetRequiredService<AppDbContext>();
                    var evt = await seats.AdmitAsync(ctx, db, ctx.RequestAborted);
                    // A null result admits the request, and any string is a refusal whose text
                    // becomes the response title.
                    if (evt != null)
                    {
                        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                        await ctx.Response.WriteAsJsonAsync(new { title = evt, code = "koltuk" });
                        return;
                    }
                }
            }

            await next();
        });
    }

    public static void MapSeatsOpen(this RouteGroupBuilder open)
    {
        open.MapPost("/license/devices/join",
            (SeatService seats) => Results.Ok(new { ok = true, seats = seats.Seats }));
    }

    public static void MapSeats(this RouteGroupBuilder secured)
    {
        secured.MapGet("/license/devices", async (SeatService seats, AppDbContext db, HttpContext http) =>
        {
            // Removed devices are left out, and the rest are listed oldest first.
            var list = await db.LicensedDevices.Where(d => d.RemovedUtc == null).OrderBy(d => d.FirstSeenUtc).ToListAsync();

            // For a local caller mine stays null, so no device is flagged as current.
            string? mine = seats.IsRemote(http) ? SeatService.ReadId(http) : null;

            return Results.Ok(new
            {
                seats = seats.Seats,
                used = list.Count + 1,                            // yerel bilgisayar 1
                mainName = Environment.MachineName,
                devices = list.Select(d => new
                {
                    d.DeviceId,
                    d.Name,
                    d.FirstSeenUtc,
                    d.LastSeenUtc,
                    current = d.DeviceId == mine,
                }),
            });
        }).Requires("settings.manage");

        secured.MapDelete("/license/devices/{deviceId}", async (string deviceId, SeatService seats, AppDbContext db) =>
        {
            // An already removed device counts as missing, so deleting it twice returns not-found.
            var d = await db.LicensedDevices.FirstOrDefaultAsync(x => x.DeviceId == deviceId && x.RemovedUtc == null);
            if (d == null) return AuthExtensions.Missing("Bilgisayar");

            // The row is kept and stamped instead of deleted, so its history survives.
            d.RemovedUtc = DateTime.UtcNow;
            seats.Forget(d.DeviceId);
            db.Log("Silme", "Bağlı bilgisayar", d.Id, $"{d.Name} bağlı bilgisayarlardan çıkarıldı");
            await db.SaveChangesAsync();

            return Results.NoContent();
        }).Requires("settings.manage");
    }
}
