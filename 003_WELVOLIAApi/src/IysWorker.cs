/*
 * Runs an İYS sync for every tenant with an enabled, non-archived configuration, first after 45
 * seconds and then on a fixed interval. Each round opens a fresh scope and lists tenant ids with
 * query filters ignored. It then sets CurrentUser.Override to each tenant in turn, reads that
 * tenant's config and hands it to IysService.SyncAsync, sharing one context throughout.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>Etkin İYS yapılandırması olan her kiracı için düzenli eşitleme yapan arka plan hizmeti.</summary>
public sealed class IysWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IysService _iys;
    private readonly IConfiguration _configuration;
    private readonly ILogger<IysWorker> _log;

    public IysWorker(IServiceScopeFactory scopes, IysService iys, IConfiguration configuration, ILogger<IysWorker> log)
    {
        _scopes = scopes; _iys = iys; _configuration = configuration; _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The setting is clamped to 5–720 minutes: 2 becomes 5, 1000 becomes 720, and a missing
        // setting gives 30.
        var every = TimeSpan.FromMinutes(Math.Clamp(_configuration.GetValue("Iys:IntervalMinutes", 30), 5, 720));
        try { await Task.Delay(TimeSpan.FromSeconds(45), ct); } catch (TaskCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // One exception ends the whole round, so tenants after the failing one wait for the
            // next cycle.
            try
            {
                using var scope = _scopes.CreateScope();
                var current = scope.ServiceProvider.GetRequiredService<CurrentUser>();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                // Filtresiz oku: hangi kiracının etkin bir yapılandırması var — sonra kiracı fazında çalış.
                var tenants = await db.IysConfigs.IgnoreQueryFilters()
                    .Where(c => c.Enabled && !c.IsArchived).Select(c => c.TenantId).ToListAsync(ct);

                foreach (var tenant in tenants)
                {
                    current.Override = tenant;
                    // This read is made without IgnoreQueryFilters, so it relies on Override
                    // having just been set.
                    var config = await db.IysConfigs.FirstOrDefaultAsync(ct);
                    if (config is null) continue;
                    var (sent, failed, _, pulled, applied, problem) = await _iys.SyncAsync(db, config, ct);
                    // Rounds where nothing was sent, failed or pulled and no problem was reported
                    // log nothing.
                    if (sent + failed + pulled > 0 || problem is not null)
                        _log.LogInformation("İYS: {Sent} gönderildi, {Failed} hata, {Pulled} hareket çekildi, {Applied} sahibe işlendi{Problem}",
                            sent, failed, pulled, applied, problem is null ? "" : " · " + problem);
                    // Clearing keeps entities tracked for one tenant out of the next tenant's work
                    // on the shared context.
                    db.ChangeTracker.Clear();
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _log.LogError(ex, "İYS eşitlemesi tamamlanamadı"); }

            try { await Task.Delay(every, ct); } catch (TaskCanceledException) { break; }
        }
    }
}
