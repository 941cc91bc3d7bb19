/*
 * Builds, de-duplicates and sends text notices to pet owners: appointment and vaccine reminders,
 * and approve/decline notices for online bookings. Each message body is produced by filling a
 * template (custom from settings, or a built-in default) through Render. Every message is stored
 * with a DedupeKey that is checked against saved messages before a new one is created.
 * DispatchAsync only updates a message's status fields, so callers must add the message to the
 * context and save afterwards.
 */
using System.Globalization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

public static class Messaging
{
    public const string AppointmentTemplateKey = "template.appointment";
    public const string VaccineTemplateKey = "template.vaccine";
    public const string DefaultAppointmentTemplate = "Sayın {sahip}, {hasta} için {tarih} saat {saat} randevunuz bulunmaktadır. {klinik} {telefon}";
    public const string DefaultVaccineTemplate = "Sayın {sahip}, {hasta} için {asi} aşısının zamanı {tarih} tarihinde geliyor. Randevu için: {klinik} {telefon}";
    public const string BookingApprovedTemplateKey = "template.bookingApproved";
    public const string BookingDeclinedTemplateKey = "template.bookingDeclined";
    public const string DefaultBookingApprovedTemplate = "Sayın {sahip}, {hasta} için {tarih} saat {saat} randevunuz onaylandı. {klinik} {telefon}";
    public const string DefaultBookingDeclinedTemplate = "Sayın {sahip}, {hasta} için {tarih} saat {saat} randevu isteğiniz onaylanamadı. Uygun bir saat için lütfen arayın: {klinik} {telefon}";
    public const string RecallTemplateKey = "template.recall";
    public const string DefaultRecallTemplate = "Sayın {sahip}, {hasta} bir süredir kontrole gelmedi. Sağlık kontrolü ve aşı takibi için randevu alabilirsiniz: {klinik} {telefon}";
    public const string DebtTemplateKey = "template.debt";
    public const string DefaultDebtTemplate = "Sayın {sahip}, {klinik} kayıtlarında {tutar} tutarında ödenmemiş bakiyeniz görünmektedir. Bilgi ve ödeme için: {telefon}";

    /// <summary>
    /// Every token the built-in templates use; Render replaces only the keys a caller passes, so
    /// any token left out of its dictionary stays in the text literally.
    /// </summary>
    public static readonly string[] Placeholders = ["{sahip}", "{hasta}", "{tarih}", "{saat}", "{asi}", "{tutar}", "{klinik}", "{telefon}"];

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Hard cap of 612 characters that Render truncates to.
    /// </summary>
    public const int MaxLength = 3 * 204;

    /// <summary>Görüntülenen telefonu arama/WhatsApp bağlantısına çevirir (90 5XX ...). Geçersizse null.</summary>
    public static string NormalizePhone(string raw)
    {
        // Keeps digits only, so spaces, dashes, parentheses and '+' are ignored; a null input
        // becomes empty and falls through to null. Examples: "+90 532 123 45 67" gives
        // 905321234567 directly, "0532 123 45 67" gives 05321234567 and gets "9" prepended, and
        // "532 123 45 67" gets "90" prepended.
        var digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        // Dropping two characters turns "0090..." into "90...", which the 12-digit check below can
        // accept.
        if (digits.StartsWith("0090")) digits = digits[2..];
        if (digits.Length == 12 && digits.StartsWith("905")) return digits;
        if (digits.Length == 11 && digits.StartsWith("05")) return "9" + digits;
        if (digits.Length == 10 && digits.StartsWith('5')) return "90" + digits;
        return null;
    }

    /// <summary>
    /// The phone must already be normalized; the text is percent-escaped so spaces and Turkish
    /// letters survive in the query string.
    /// </summary>
    public static string WhatsAppUrl(string phone, string text) =>
        $"https://wa.me/{phone}?text={Uri.EscapeDataString(text)}";

    public static string Render(string template, Dictionary<string, string> values)
    {
        // Each key is wrapped in braces before replacing, so the dictionary holds "sahip", not
        // "{sahip}".
        foreach (var (key, value) in values) template = template.Replace("{" + key + "}", value);
        // Splitting on spaces and rejoining collapses the double spaces left by empty values such
        // as an empty {asi} or {saat}; tabs and newlines are left as they are.
        var collapsed = string.Join(' ', template.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
        return collapsed.Length <= MaxLength ? collapsed : collapsed[..MaxLength];
    }

    /// <summary>Halk sitesinden gelen randevu için onay/ret bildirimi — etkinken gönderilir, mükerrer gitmez.</summary>
    public static async Task<string> SendBookingNoticeAsync(
        AppDbContext db, MessageSenders senders, Appointment appointment, bool approved, string actor, CancellationToken ct)
    {
        // Only bookings whose Source is "Online" and that have a phone NormalizePhone accepts get
        // a notice; otherwise null means nothing was sent.
        if (appointment.Source != "Online" || NormalizePhone(appointment.ContactPhone) is not {} phone) return null;
        var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        // A missing setting counts as enabled; any value other than "1" turns booking notices off.
        if (settings.GetValueOrDefault("notify.booking", "1") != "1") return null;

        var local = appointment.StartUtc + Seed.Istanbul;
        // The key includes the local start time, so approving the same booking twice sends once,
        // but a changed time or the opposite decision creates a new notice.
        var key = $"online:{appointment.Id}:{(approved ? "onay" : "ret")}:{local:yyyyMMddHHmm}";
        if (await db.Messages.AnyAsync(m => m.DedupeKey == key, ct)) return null;   // mükerrer bildirim yok

        var tenant = await db.Tenants.FirstAsync(t => t.Id == appointment.TenantId, ct);
        var templateKey = approved ? BookingApprovedTemplateKey : BookingDeclinedTemplateKey;
        var template = settings.GetValueOrDefault(templateKey) is {Length: > 0} custom
            ? custom
            : (approved ? DefaultBookingApprovedTemplate : DefaultBookingDeclinedTemplate);
        var sender = await senders.ForAsync(db, ct);
        var message = new OutboundMessage
        {
            Kind = "Online randevu", RecipientName = appointment.OwnerName, AnimalName = appointment.DisplayName,
            Phone = phone, DedupeKey = key, CreatedByName = actor,
            Body = Render(template, new Dictionary<string, string>
            {
                ["sahip"] = appointment.OwnerName, ["hasta"] = appointment.DisplayName,
                ["tarih"] = local.ToString("d MMMM dddd", Tr), ["saat"] = local.ToString("HH:mm"),
                ["asi"] = "", ["klinik"] = tenant.Name, ["telefon"] = tenant.Phone
            })
        };
        db.Messages.Add(message);
        // Sending happens before the single save, so the message is stored together with its final
        // status, attempt count and error.
        await DispatchAsync(message, sender, ct);
        await db.SaveChangesAsync(ct);
        var label = approved ? "Onay iletisi" : "Ret iletisi";
        return message.Status switch
        {
            "Gönderildi" => $"{label} gönderildi.",
            "Deneme"     => $"{label} hazırlandı (etkin sağlayıcı telefona göndermiyor).",
            _            => $"{label} gönderilemedi: {message.Error}"
        };
    }

    /// <summary>
    /// Any other text, including a missing setting (null), falls back to one day.
    /// </summary>
    public static int RemindDays(string setting) => setting switch
    {
        "2 gün önce" => 2,
        "1 hafta önce" => 7,
        _ => 1
    };

    public static async Task DispatchAsync(OutboundMessage message, IMessageSender sender, CancellationToken ct)
    {
        // Attempts grows on every call, successful or not; nothing here limits retries.
        message.Attempts++;
        message.Provider = sender.Name;
        var result = await sender.SendAsync(message.Phone, message.Body, ct);
        if (result.Ok)
        {
            // A successful call to a simulated or non-live provider is recorded as "Deneme" rather
            // than "Gönderildi".
            message.Status = result.Simulated || !sender.Live ? "Deneme" : "Gönderildi";
            message.SentAtUtc = DateTime.UtcNow;
            message.Error = null;
        }
        else
        {
            message.Status = "Hata";
            message.Error = result.Error;
        }
    }

    /// <summary>Kuyruğu tazeler (randevu/aşı hatırlat adayları) ve bekleyenleri gönderir.</summary>
    public static async Task<RunSummary> RunAsync(
        AppDbContext db, Guid tenantId, IMessageSender sender, string actor, CancellationToken ct)
    {
        var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        var tenant = await db.Tenants.FirstAsync(t => t.Id == tenantId, ct);
        var appointmentOn = settings.GetValueOrDefault("notify.appointment", "1") == "1";
        var vaccineOn = settings.GetValueOrDefault("notify.vaccine", "1") == "1";
        var remind = RemindDays(settings.GetValueOrDefault("notify.remind"));
        var today = DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);

        // Keys of every stored message are loaded once; Enqueue adds to this set too, so a key
        // already seen earlier in the same run is also skipped.
        var existing = (await db.Messages.Where(m => m.DedupeKey != null).Select(m => m.DedupeKey!).ToListAsync(ct)).ToHashSet();
        var skipped = 0;
        var created = 0;

        async Task Enqueue(string kind, string key, Owner owner, Animal animal, string template, Dictionary<string, string> values)
        {
            // HashSet.Add returns false for a known key, which ends the call before any message is
            // built.
            if (!existing.Add(key)) return;                           // mükerrer gönderim yok
            values["sahip"] = owner?.FullName ?? "";
            values["hasta"] = animal.Name;
            values["klinik"] = tenant.Name;
            values["telefon"] = tenant.Phone;
            var phone = NormalizePhone(owner?.Phone);
            var message = new OutboundMessage
            {
                TenantId = tenantId, Kind = kind, OwnerId = owner?.Id, AnimalId = animal.Id,
                RecipientName = owner?.FullName ?? "", AnimalName = animal.Name,
                Phone = phone ?? owner?.Phone ?? "", Body = Render(template, values),
                DedupeKey = key, CreatedByName = actor, Provider = sender.Name
            };
            if (owner is null || phone is null) { message.Status = "Atlandı"; message.Error = "Sahibin geçerli bir cep telefonu yok."; }
            else if (!owner.MessagingConsent) { message.Status = "Atlandı"; message.Error = "Sahip ileti izni vermemiş."; }
            // Messages not marked "Atlandı" keep the status OutboundMessage starts with and are
            // counted as created.
            if (message.Status == "Atlandı") skipped++; else created++;
            db.Messages.Add(message);
        }

        if (appointmentOn)
        {
            // Window starts at local midnight tomorrow and is shifted back to UTC by the
            // Seed.Istanbul offset. With remind = 1 on the 10th, it covers the 11th only; with 7,
            // the 11th up to but not including the 18th.
            var from = today.AddDays(1).ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;
            var to = today.AddDays(remind + 1).ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;
            var appointments = await db.Appointments
                .Include(a => a.Animal).ThenInclude(a => a.Owner)
                .Where(a => a.AnimalId != null && a.StartUtc >= from && a.StartUtc < to
                            && (a.Status == "Planlandı" || a.Status == "Onay bekliyor")).ToListAsync(ct);
            var template = settings.GetValueOrDefault(AppointmentTemplateKey) is {Length: > 0} custom ? custom : DefaultAppointmentTemplate;
            foreach (var appointment in appointments.Where(a => a.Animal is not null))
            {
                var local = appointment.StartUtc + Seed.Istanbul;
                // The local start time is part of the key, so a rescheduled appointment is
                // reminded again.
                await Enqueue("Randevu hatırlatma", $"randevu:{appointment.Id}:{local:yyyyMMddHHmm}",
                    appointment.Animal.Owner, appointment.Animal, template, new Dictionary<string, string>
                    {
                        ["tarih"] = local.ToString("d MMMM dddd", Tr),
                        ["saat"] = local.ToString("HH:mm"),
                        ["asi"] = ""
                    });
            }
        }

        if (vaccineOn)
        {
            // Unlike appointments, this range includes today and its end is inclusive: remind = 2
            // on the 10th covers due dates from the 10th through the 12th.
            var limit = today.AddDays(remind);
            var vaccinations = await db.Vaccinations
                .Include(v => v.Animal).ThenInclude(a => a.Owner)
                .Where(v => v.AppliedOn == null && v.DueOn != null && v.DueOn >= today && v.DueOn <= limit).ToListAsync(ct);
            var template = settings.GetValueOrDefault(VaccineTemplateKey) is {Length: > 0} custom ? custom : DefaultVaccineTemplate;
            foreach (var vaccination in vaccinations.Where(v => v.Animal is not null))
            {
                // The due date is part of the key, so moving a vaccine's due date produces a fresh
                // reminder.
                await Enqueue("Aşı hatırlatma", $"asi:{vaccination.Id}:{vaccination.DueOn:yyyyMMdd}",
                    vaccination.Animal.Owner, vaccination.Animal, template, new Dictionary<string, string>
                    {
                        ["tarih"] = vaccination.DueOn.Value.ToString("d MMMM", Tr),
                        ["saat"] = "",
                        ["asi"] = vaccination.VaccineName
                    });
            }
        }

        // New queue entries are saved first so the query below, which reads the database, can pick
        // them up.
        await db.SaveChangesAsync(ct);

        // At most the 200 oldest waiting messages are sent per run; the rest wait for a later run.
        var pending = await db.Messages.Where(m => m.Status == "Bekliyor")
            .OrderBy(m => m.CreatedAtUtc).Take(200).ToListAsync(ct);
        try
        {
            foreach (var message in pending)
            {
                await DispatchAsync(message, sender, ct);
            }
        }
        finally
        {
            // Runs even if a send throws or the run is cancelled, so statuses of messages already
            // dispatched are stored and they are not picked up as waiting again;
            // CancellationToken.None keeps this save from being cancelled itself.
            await db.SaveChangesAsync(CancellationToken.None);
        }

        // Created and skipped count this run's new queue entries; the other three count outcomes
        // among the dispatched batch only.
        return new RunSummary(created,
            pending.Count(m => m.Status == "Gönderildi"),
            pending.Count(m => m.Status == "Deneme"),
            skipped,
            pending.Count(m => m.Status == "Hata"));
    }

    public static IServiceCollection AddMessaging(this IServiceCollection services, IConfiguration configuration)
    {
        // Named client with a 15-second timeout for provider HTTP calls.
        services.AddHttpClient("messaging", c => c.Timeout = TimeSpan.FromSeconds(15));
        // Veri-koruma anahtarları kalıcı bir yere kaydedilir.
        var protection = services.AddDataProtection()
            .SetApplicationName("WELVOLIA")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(DependencyInjection.DataFolder(configuration), "keys")));
        // On Windows the stored key files are additionally encrypted with DPAPI.
        if (OperatingSystem.IsWindows()) protection.ProtectKeysWithDpapi();
        services.AddSingleton<MessageSenders>();
        // Background workers are registered unless Messaging:AutoRun is explicitly false; the
        // default is true.
        if (configuration.GetValue("Messaging:AutoRun", true))
        {
            services.AddHostedService<ReminderWorker>();
            services.AddHostedService<HospitalSmsWorker>();
        }
        return services;
    }
}
