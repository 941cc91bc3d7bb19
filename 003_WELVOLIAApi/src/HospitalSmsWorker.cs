/*
 * Runs in the background and, every five minutes after a 30-second start delay, visits every
 * tenant and has HospitalSms.SendAsync send due hospitalisation reminders through that tenant's
 * sender. All tenants in one pass share a single DI scope. The tenant is switched through
 * CurrentUser.Override, and the change tracker is cleared between tenants.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>
/// Her klinik için geciken yatış uygulamalarının SMS uyarısını düzenli aralıkla gönderir
/// (<see cref="HospitalSms.SendAsync"/>; uyarı kapalıysa hiçbir şey yapmaz).
/// </summary>
public sealed class HospitalSmsWorker(IServiceScopeFactory scopes, MessageSenders senders, ILogger<HospitalSmsWorker> log) : BackgroundService
{
    // Gecikme seçenekleri 15 dakikalık adımlarla; 5 dakikalık yoklama uyarıyı geç bırakmaz.
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Shutdown during the start delay ends the worker without running a pass.
        try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch (TaskCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            // An exception skips the remaining tenants of this pass; it is logged and the next
            // pass runs after the usual interval.
            try
            {
                using var scope = scopes.CreateScope();
                var current = scope.ServiceProvider.GetRequiredService<CurrentUser>();
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // IgnoreQueryFilters lists all tenants, not only those a filter would otherwise
                // allow.
                var tenants = await db.Tenants.IgnoreQueryFilters().Select(t => t.Id).ToListAsync(ct);
                foreach (var tenant in tenants)
                {
                    // Set before ForAsync and SendAsync so both work on this tenant.
                    current.Override = tenant;
                    var sender = await senders.ForAsync(db, ct);
                    var result = await HospitalSms.SendAsync(db, sender, "Otomatik", ct);
                    // Idle passes log nothing.
                    if (result.Messages > 0)
                        log.LogInformation("Yatış uyarısı: {Tasks} uygulama, {Sent} gönderildi, {Simulated} deneme, {Failed} hata",
                            result.Tasks, result.Sent, result.Simulated, result.Failed);
                    // Entities tracked for this tenant are dropped before the next one.
                    db.ChangeTracker.Clear();
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { log.LogError(ex, "Yatış uyarısı gönderilemedi"); }
            // Cancellation during the wait ends the loop.
            try { await Task.Delay(Every, ct); } catch (TaskCanceledException) { break; }
        }
    }
}
