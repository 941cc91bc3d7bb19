/*
 * Sends one SMS per configured duty phone when planned hospitalization tasks go undone past a
 * configured delay, and exposes endpoints to read, change and test those settings. Settings are
 * stored as string key/value rows that each request loads into a dictionary, and the helpers here
 * parse that dictionary. SendAsync picks overdue, unalerted tasks of stays not yet discharged,
 * builds one shared body, queues and dispatches a message per phone, then stamps the tasks.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// <summary>
/// Nöbetçi SMS uyarısı: planlanan saatinden sonra hâlâ yapılmamış yatış uygulamaları için klinik
/// telefonuna tek mesaj.
///
/// Akış: istemci <c>POST /hospital/alerts/send</c> çağırır.
/// Gecikmiş, henüz uyarılmamış uygulamalar gruplanıp <c>OutboundMessages</c> kuyruğuna yazılır ve
/// hemen denenir (<see cref="Messaging"/>).
/// </summary>
public static class HospitalSms
{
    public const string EnabledKey = "hospital.sms.enabled";
    public const string PhonesKey = "hospital.sms.phones";
    public const string DelayKey = "hospital.sms.delay";

    /// <summary>Kabul edilen gecikme süreleri (dk).</summary>
    public static readonly int[] Delays = [0, 15, 30, 60];
    public const int DefaultDelay = 15;
    /// <summary>Eski dönem planları için uyarı göndermemek üzere üst sınır.</summary>
    static readonly TimeSpan MaxAge = TimeSpan.FromHours(12);
    public const int MaxPhones = 5;

    /// <summary>
    /// Phones are stored '|'-joined; a missing key yields an empty array, which turns alerts off in
    /// SendAsync.
    /// </summary>
    static string[] PhonesOf(Dictionary<string, string> settings) =>
        settings.GetValueOrDefault(PhonesKey, "").Split('|', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A missing, non-numeric or unlisted value falls back to DefaultDelay, so "45" gives 15 while
    /// "0" stays 0.
    /// </summary>
    static int DelayOf(Dictionary<string, string> settings) =>
        int.TryParse(settings.GetValueOrDefault(DelayKey), out var d) && Delays.Contains(d) ? d : DefaultDelay;

    /// <summary>90XXXXXXXXXX → 0 XXX XXX XX XX (yalnız gösterim; gönderim E.164 kalır).</summary>
    static string Pretty(string phone) =>
        phone.Length == 12 ? $"0 {phone[2..5]} {phone[5..8]} {phone[8..10]} {phone[10..]}" : phone;

    /// <summary>
    /// Builds the response for both settings endpoints; enabled is true only for the stored string
    /// "1".
    /// </summary>
    static object Shape(Dictionary<string, string> settings, IMessageSender sender)
    {
        var phones = PhonesOf(settings);
        return new
        {
            enabled = settings.GetValueOrDefault(EnabledKey, "0") == "1",
            phones = phones.Select(Pretty),
            delayMinutes = DelayOf(settings),
            delays = Delays,
            maxPhones = MaxPhones,
            provider = new { name = sender.Name, live = sender.Live },
        };
    }

    public sealed record SettingsRequest(bool? Enabled, string? Phones, int? DelayMinutes);

    public sealed record SendSummary(int Tasks, int Messages, int Sent, int Simulated, int Failed);

    /// <summary>
    /// Adds or updates a tracked row but does not save; callers must call SaveChangesAsync.
    /// </summary>
    static async Task SetAsync(AppDbContext db, string key, string value)
    {
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == key);
        if (row == null) db.Settings.Add(new ClinicSetting { Key = key, Value = value });
        else row.Value = value;
    }

    /// <summary>Biriken uyarıları SMS kuyruğuna alıp dener.</summary>
    public static async Task<SendSummary> SendAsync(AppDbContext db, IMessageSender sender, string actor, CancellationToken ct)
    {
        var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        var phones = PhonesOf(settings);
        // Disabled alerts or an empty phone list return an all-zero summary without touching any
        // task.
        if (settings.GetValueOrDefault(EnabledKey, "0") != "1" || phones.Length == 0)
            return new(0, 0, 0, 0, 0);

        var now = DateTime.UtcNow;
        var limit = now.AddMinutes(-DelayOf(settings));
        var oldest = now - MaxAge;
        // The window runs from now minus MaxAge to now minus the delay; with a 15-minute delay at
        // 10:00 UTC it covers tasks due from 22:00 the previous day up to 09:45.
        var due = await db.HospitalTasks
            .Where(t => t.DoneAtUtc == null && t.AlertedAtUtc == null && t.DueAtUtc <= limit && t.DueAtUtc >= oldest)
            .OrderBy(t => t.DueAtUtc)
            .ToListAsync(ct);
        if (due.Count == 0) return new(0, 0, 0, 0, 0);

        var stayIds = due.Select(t => t.HospitalizationId).Distinct().ToList();
        var stays = await db.Hospitalizations.Include(h => h.Animal)
            .Where(h => stayIds.Contains(h.Id) && h.DischargedAtUtc == null)
            .ToDictionaryAsync(h => h.Id, ct);
        // Tasks of discharged or missing stays are dropped here and are not stamped, so they are
        // not alerted until they age past MaxAge.
        due = due.Where(t => stays.ContainsKey(t.HospitalizationId)).ToList();
        if (due.Count == 0) return new(0, 0, 0, 0, 0);

        var first = due[0];
        string Slot(HospitalTask t)
        {
            var h = stays[t.HospitalizationId];
            var name = h.Animal?.Name ?? "Hasta";
            return string.IsNullOrWhiteSpace(h.Cage) ? name : $"{name} ({h.Cage.Trim()})";
        }
        // Due times are shifted by Seed.Istanbul before formatting, so the SMS shows local clock
        // time.
        static string Clock(HospitalTask t) => (t.DueAtUtc + Seed.Istanbul).ToString("HH:mm");
        // A single task names the pet, cage, title, planned time and whole minutes late (17.9
        // minutes shows as 17); several tasks are listed in due order, separated by semicolons.
        var body = due.Count == 1
            ? $"WELVOLIA: {Slot(first)} - {first.Title} saat {Clock(first)} için planlıydı, {(int)(now - first.DueAtUtc).TotalMinutes} dk gecikti."
            : $"WELVOLIA: {due.Count} uygulama gecikti. " + string.Join("; ", due.Select(t => $"{Slot(t)}: {t.Title} {Clock(t)}"));
        // A body longer than Messaging.MaxLength is cut to its first 611 characters plus an
        // ellipsis.
        if (body.Length > Messaging.MaxLength) body = body[..611] + "…";

        // Every phone gets the same body, and each message is linked to the animal of the earliest
        // task even when several stays are listed.
        var messages = phones.Select(phone => new OutboundMessage
        {
            Kind = "Yatış uyarısı",
            RecipientName = "Nöbetçi telefonu",
            AnimalName = stays[first.HospitalizationId].Animal?.Name ?? "",
            AnimalId = stays[first.HospitalizationId].AnimalId,
            Phone = phone,
            Body = body,
            CreatedByName = actor,
        }).ToList();
        try
        {
            foreach (var m in messages)
            {
                db.Messages.Add(m);
                await Messaging.DispatchAsync(m, sender, ct);
            }
        }
        finally
        {
            // Tasks are stamped even when every send failed or the run stopped partway, so a later
            // call never re-alerts them; a failed SMS is not retried by this path.
            foreach (var t in due) t.AlertedAtUtc = now;
            // CancellationToken.None lets the stamps and any queued messages persist even when ct
            // was cancelled during dispatch.
            await db.SaveChangesAsync(CancellationToken.None);
        }

        // Counts are taken by status string after dispatch; a message with any other status falls
        // into none of the three.
        return new(due.Count, messages.Count,
            messages.Count(m => m.Status == "Gönderildi"),
            messages.Count(m => m.Status == "Deneme"),
            messages.Count(m => m.Status == "Hata"));
    }

    public static void MapHospitalSms(this RouteGroupBuilder api)
    {
        api.MapGet("/hospital/alert-settings", async (AppDbContext db, MessageSenders senders, CancellationToken ct) =>
        {
            var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
            var sender = await senders.ForAsync(db, ct);
            return Results.Ok(Shape(settings, sender));
        }).Requires("settings.manage");

        api.MapPut("/hospital/alert-settings", async (SettingsRequest req, AppDbContext db, MessageSenders senders, CancellationToken ct) =>
        {
            var current = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
            var phones = PhonesOf(current);
            // A null Phones leaves the stored list untouched, while an empty string clears it.
            if (req.Phones != null)
            {
                var list = new List<string>();
                // Numbers may be separated by commas, semicolons, newlines or '|'; each is
                // normalized, and duplicates are removed after normalization, so the limit of
                // MaxPhones applies to distinct numbers.
                foreach (var raw in req.Phones.Split(new[] { ',', ';', '\n', '\r', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var normalized = Messaging.NormalizePhone(raw);
                    // Any invalid number rejects the whole request before SaveChangesAsync, so
                    // none of the pending changes are saved.
                    if (normalized == null) return AuthExtensions.Bad($"“{raw}” geçerli bir cep telefonu değil. Numarayı 05XX XXX XX XX biçiminde yazın.");
                    if (!list.Contains(normalized)) list.Add(normalized);
                }
                if (list.Count > MaxPhones) return AuthExtensions.Bad($"En çok {MaxPhones} telefon girilebilir.");
                phones = [.. list];
                await SetAsync(db, PhonesKey, string.Join('|', phones));
            }
            if (req.DelayMinutes is { } d)
            {
                if (!Delays.Contains(d)) return AuthExtensions.Bad("Geçersiz gecikme süresi.");
                await SetAsync(db, DelayKey, d.ToString());
            }
            // When Enabled is omitted the stored flag is used, so clearing all phones while alerts
            // are on is rejected.
            var enabled = req.Enabled ?? current.GetValueOrDefault(EnabledKey, "0") == "1";
            if (enabled && phones.Length == 0) return AuthExtensions.Bad("Uyarıyı açmak için en az bir cep telefonu girin.");
            // The flag is written and logged only when the request supplies it, even if the value
            // is unchanged.
            if (req.Enabled is { } e)
            {
                await SetAsync(db, EnabledKey, enabled ? "1" : "0");
                db.Log("Güncelleme", "Yatış uyarısı", "-", enabled ? $"Geciken uygulama SMS uyarısı açıldı ({phones.Length} telefon)" : "Geciken uygulama SMS uyarısı kapatıldı");
            }
            await db.SaveChangesAsync(ct);
            // Settings are re-read after saving so the response reflects the stored values.
            var fresh = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
            var sender = await senders.ForAsync(db, ct);
            return Results.Ok(Shape(fresh, sender));
        }).Requires("settings.manage");

        api.MapPost("/hospital/alert-settings/test", async (AppDbContext db, MessageSenders senders, ICurrentUser user, CancellationToken ct) =>
        {
            var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
            var phones = PhonesOf(settings);
            // The test send ignores the enabled flag and needs only a saved phone; it does not
            // read or stamp any task.
            if (phones.Length == 0) return AuthExtensions.Bad("Önce en az bir cep telefonu kaydedin.");
            var sender = await senders.ForAsync(db, ct);
            var messages = phones.Select(phone => new OutboundMessage
            {
                Kind = "Yatış uyarısı",
                RecipientName = "Nöbetçi telefonu",
                Phone = phone,
                Body = "WELVOLIA: Bu bir deneme iletisidir. Yatan hastada geciken uygulamalar bu numaraya bildirilecek.",
                CreatedByName = user.UserName,
            }).ToList();
            foreach (var m in messages)
            {
                db.Messages.Add(m);
                await Messaging.DispatchAsync(m, sender, ct);
            }
            await db.SaveChangesAsync(ct);
            var failed = messages.Count(m => m.Status == "Hata");
            // Only the first failure's error text is returned; count is the number of messages
            // attempted, including failures.
            return Results.Ok(new { count = messages.Count, failed, sender.Live, provider = sender.Name, error = messages.FirstOrDefault(m => m.Status == "Hata")?.Error });
        }).Requires("settings.manage");

        // Sending needs the messages.send permission, unlike the settings endpoints, which need
        // settings.manage.
        api.MapPost("/hospital/alerts/send", async (AppDbContext db, MessageSenders senders, ICurrentUser user, CancellationToken ct) =>
        {
            var sender = await senders.ForAsync(db, ct);
            return Results.Ok(await SendAsync(db, sender, user.UserName, ct));
        }).Requires("messages.send");
    }
}
