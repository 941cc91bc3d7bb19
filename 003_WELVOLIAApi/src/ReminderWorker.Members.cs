using Microsoft.EntityFrameworkCore;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>
/// Runs the reminder cycle on a fixed interval while the process is alive.
/// </summary>
public sealed partial class ReminderWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly MessageSenders _senders;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ReminderWorker> _log;

    public ReminderWorker(
        IServiceScopeFactory scopes,
        MessageSenders senders,
        IConfiguration configuration,
        ILogger<ReminderWorker> log)
    {
        _scopes = scopes;
        _senders = senders;
        _configuration = configuration;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The interval comes from Messaging:IntervalMinutes, defaulting to 15 and clamped to
        // 1..720 minutes, so a zero or negative setting cannot spin the loop and a huge one still
        // runs at least every 12 hours.
        TimeSpan every = TimeSpan.FromMinutes(Math.Clamp(_configuration.GetValue("Messaging:IntervalMinutes", 15), 1, 720));

        // Give the host a moment to finish booting and migrating before the first pass touches the database.
        try { await Task.Delay(TimeSpan.FromSeconds(20), ct); }
        catch (TaskCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // Shifting UTC by Seed.Istanbul gives a local wall-clock time whose Hour drives the
            // sending window below.
            await PassAsync(DateTime.UtcNow + Seed.Istanbul, ct);

            try { await Task.Delay(every, ct); }
            catch (TaskCanceledException) { break; }   // host is shutting down, exit cleanly
        }
    }

    /// <summary>One pass at local time <paramref name="now"/>: every clinic's reminders, inside the sending hours only.</summary>
    public async Task PassAsync(DateTime now, CancellationToken ct)
    {
        // Reminders go out only from 09:00 up to 19:59 local time; outside that window the
        // tick just sleeps, and anything due is picked up by the first pass after 09:00.
        if (now.Hour >= 9 && now.Hour < 20)
        {
            try
            {
                using IServiceScope scope = _scopes.CreateScope();
                CurrentUser current = scope.ServiceProvider.GetRequiredService<CurrentUser>();
                AppDbContext db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                // The clinic list is read once per pass; a clinic added mid-pass waits for the next
                // tick.
                List<Guid> clinicIds = await db.Tenants.Select(t => t.Id).ToListAsync(ct);

                foreach (Guid clinicId in clinicIds)
                {
                    // Each pass acts as its own clinic.
                    current.Override = clinicId;

                    IMessageSender sender = await _senders.ForAsync(db, ct);
                    RunSummary total = await Messaging.RunAsync(db, clinicId, sender, "Otomatik", ct);

                    // Quiet passes that neither created nor skipped anything are not logged,
                    // which keeps the log down to clinics with activity.
                    if (total.Created + total.Skipped > 0)
                    {
                        _log.LogInformation(
                            "Hatırlatma: {Created} üretildi, {Sent} gönderildi, {Simulated} deneme, {Skipped} atlandı, {Failed} hata",
                            total.Created, total.Sent, total.Simulated, total.Skipped, total.Failed);
                    }

                    // One scope and context serve every clinic in the pass, so tracked entities
                    // are dropped here to keep one clinic's changes out of the next and to stop
                    // the tracker growing.
                    db.ChangeTracker.Clear();
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Never let one bad pass kill every later one; the next tick tries again.
                _log.LogError(ex, "Hatırlatma görevi tamamlanamadı");
            }
        }
    }
}
