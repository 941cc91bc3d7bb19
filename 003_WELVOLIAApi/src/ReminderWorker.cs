using Microsoft.EntityFrameworkCore;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// Runs automatic message reminders for every club while the service is running.
public sealed class ReminderWorker : BackgroundService
{
    private readonly IServiceScopeFactory scopes;
    private readonly MessageSenders senders;
    private readonly IConfiguration cfg;
    private readonly ILogger<ReminderWorker> log;

    public ReminderWorker(IServiceScopeFactory scopes, MessageSenders senders, IConfiguration configuration, ILogger<ReminderWorker> log)
    {
        this.scopes = scopes;
        this.senders = senders;
        cfg = configuration;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The interval comes from Messaging:IntervalMinutes, defaults to 15 and is clamped to
        // 1–720 minutes. For example, 0 becomes 1 minute and 1000 becomes 12 hours.
        var every = TimeSpan.FromMinutes(Math.Clamp(cfg.GetValue("Messaging:IntervalMinutes", 15), 1, 720));

        // Let the host and database finish coming up before the first pass.
        try { await Task.Delay(TimeSpan.FromSeconds(20), ct); } catch (TaskCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            var now = DateTime.UtcNow + Seed.Istanbul;

            // Reminders only go out between 09:00 and 20:00 local time.
            if (now.Hour is >= 9 and < 20)
            {
                // A failure in any club ends the rest of this pass. It is logged, and the
                // remaining clubs wait for the next interval.
                try
                {
                    using var scope = scopes.CreateScope();
                    var current = scope.ServiceProvider.GetRequiredService<CurrentUser>();
                    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                    // Club ids are read once per pass, so a club added mid-pass is first served on
                    // the next pass.
                    var clubs = await db.Tenants.Select(t => t.Id).ToListAsync(ct);

                    foreach (var tenantId in clubs)
                    {
                        // The context serves exactly one club at a time.
                        current.Override = tenantId;
                        // The sender is built per club.
                        var sender = await senders.ForAsync(db, ct);
                        var result = await Messaging.RunAsync(db, tenantId, sender, "Otomatik", ct);
                        // Passes that neither created nor skipped anything stay out of the log.
                        if (result.Created + result.Skipped > 0)
                            log.LogInformation("Hatırlatma: {Created} üretildi, {Sent} gönderildi, {Simulated} deneme, {Skipped} atlandı, {Failed} hata",
                                result.Created, result.Sent, result.Simulated, result.Skipped, result.Failed);
                        // detach this club's entities before moving on to the next
                        db.ChangeTracker.Clear();
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log.LogError(ex, "Hatırlatma görevi tamamlanamadı");
                }
            }

            // The wait starts after a pass finishes, so passes never overlap. Outside the hours
            // the loop still wakes every interval.
            try { await Task.Delay(every, ct); } catch (TaskCanceledException) { break; }
        }
    }
}
