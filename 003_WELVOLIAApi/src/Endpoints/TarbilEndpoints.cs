/*
 * Serves the TarBIL task queue over HTTP. The routes list tasks with per-status counts, create
 * tasks by hand and change a task's status. Both writes check their input against TarbilStatus.All
 * or TarbilTask.Systems, add an audit entry through db.Log, save, and require the records.write
 * permission. Shape is the single response form for all three routes.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// TarBIL (Türkvet / PetVet) kuyruğu: AppDbContext'in sıraya koyduğu ve elle eklenen bildirimler;
/// devlet sistemine elle girildikçe "Bildirildi" ya da "Gerekmiyor" olarak işaretlenir.
/// </summary>
public static class TarbilEndpoints
{
    public sealed record TaskRequest(string? System, string Title, string? Subject, DateOnly? OccurredOn, string? Fields, string? Note);
    public sealed record StatusRequest(string Status, string? Reference);

    /// <summary>
    /// Fields is stored as one string and expanded here into key/value objects through
    /// TarbilTask.Parse.
    /// </summary>
    static object Shape(TarbilTask t) => new
    {
        t.Id, t.System, t.Kind, t.OccurredOn, t.Status, t.FarmId, t.RefType, t.RefId, t.Reference, t.Title, t.Subject,
        fields = TarbilTask.Parse(t.Fields).Select(f => new { key = f.Key, value = f.Value }), t.Note,
        t.ReportedAtUtc, t.ReportedBy, t.CreatedAtUtc, t.Version,
    };

    public static void MapTarbil(this RouteGroupBuilder api)
    {
        api.MapGet("/tarbil", async (string? status, AppDbContext db) =>
        {
            // Counts cover all tasks, not only filtered ones, so they show totals whatever status
            // is requested.
            var counts = await db.TarbilTasks.GroupBy(t => t.Status).Select(g => new { g.Key, n = g.Count() }).ToListAsync();
            var query = db.TarbilTasks.AsQueryable();
            if (!string.IsNullOrEmpty(status)) query = query.Where(t => t.Status == status);
            // Oldest occurrence first, then oldest creation, with at most 500 rows.
            var items = await query.OrderBy(t => t.OccurredOn).ThenBy(t => t.CreatedAtUtc).Take(500).ToListAsync();
            // Every known status appears in counts, with 0 when no task has it.
            return Results.Ok(new
            {
                statuses = TarbilStatus.All, systems = TarbilTask.Systems,
                counts = TarbilStatus.All.ToDictionary(s => s, s => counts.Where(c => c.Key == s).Sum(c => c.n)),
                items = items.Select(Shape),
            });
        });

        api.MapPost("/tarbil", async (TaskRequest req, AppDbContext db) =>
        {
            if (string.IsNullOrWhiteSpace(req.Title)) return AuthExtensions.Bad("Bildirimin başlığını yazın.");
            // A blank system defaults to TarbilTask.Turkvet; any other value must exactly match an
            // entry in TarbilTask.Systems after trimming.
            var system = string.IsNullOrWhiteSpace(req.System) ? TarbilTask.Turkvet : req.System.Trim();
            if (!TarbilTask.Systems.Contains(system)) return AuthExtensions.Bad("Geçersiz sistem.");
            // Tasks created here are always Manual, and OccurredOn defaults to today's date at the
            // Seed.Istanbul offset.
            var task = new TarbilTask
            {
                System = system, Kind = TarbilTask.Manual, Title = req.Title.Trim(), Subject = req.Subject?.Trim() ?? "",
                OccurredOn = req.OccurredOn ?? DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul),
                Fields = req.Fields ?? "", Note = req.Note?.Trim(),
            };
            db.TarbilTasks.Add(task);
            db.Log("Ekleme", "TarBIL", task.Id, $"{task.System}: {task.Title}");
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/tarbil/{task.Id}", Shape(task));
        }).Requires("records.write");

        api.MapPost("/tarbil/{id:guid}/status", async (Guid id, StatusRequest req, AppDbContext db, ICurrentUser current) =>
        {
            if (!TarbilStatus.All.Contains(req.Status)) return AuthExtensions.Bad("Geçersiz durum.");
            var task = await db.TarbilTasks.FirstOrDefaultAsync(t => t.Id == id);
            if (task is null) return AuthExtensions.Missing("Bildirim");
            // Any valid status may follow any other; no transition rule is enforced.
            task.Status = req.Status;
            // Bekliyor'a (ya da Gerekmiyor'a) alınan işin bildirim izi silinir.
            var reported = req.Status == TarbilStatus.Reported;
            // Any status other than Reported clears the reported time and user; setting Reported
            // again refreshes both.
            task.ReportedAtUtc = reported ? DateTime.UtcNow : null;
            task.ReportedBy = reported ? current.UserName : null;
            // A null Reference leaves it unchanged, a blank one clears it, and anything else is
            // stored trimmed.
            if (req.Reference is not null) task.Reference = req.Reference.Trim().Length == 0 ? null : req.Reference.Trim();
            db.Log("Güncelleme", "TarBIL", task.Id, $"{task.Title}: {task.Status}");
            await db.SaveChangesAsync();
            return Results.Ok(Shape(task));
        }).Requires("records.write");
    }
}
