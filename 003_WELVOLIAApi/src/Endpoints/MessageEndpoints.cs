/*
 * Exposes the clinic's outbound owner messaging over HTTP: a filtered message list with status
 * counts, the editable text templates with sample previews, a manual send, a reminder run and a
 * retry of failed messages. Every write route first resolves the current sender through
 * MessageSenders and hands the message to Messaging.DispatchAsync. Changes and the activity log
 * entry are then saved together in one SaveChangesAsync call. Each response goes through Shape, so
 * the list, create and retry routes return the same fields.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// Static holder for the message routes; Shape is the single projection of an OutboundMessage used
/// by every route that returns messages.
/// </summary>
public static class MessageEndpoints
{
    /// <summary>
    /// Extension on the API route group that registers five routes, each gated by the same
    /// "messages.send" requirement.
    /// </summary>
    public static void MapMessages(this RouteGroupBuilder api)
    {
        api.MapGet("/messages", async (AppDbContext db, MessageSenders senders, string? status, string? kind,
            int? take, CancellationToken ct) =>
        {
            // The sender is resolved per request, and only its Name and Live flag reach the
            // response as the channel block.
            var sender = await senders.ForAsync(db, ct);

            // En yeni 1.000 ileti üzerinden çalışır; liste ve durum sayıları buradan gelir.
            var all = await db.Messages.OrderByDescending(m => m.CreatedAtUtc)
                .Take(1000).ToListAsync();
            // Seed.Istanbul is added both to UtcNow here and to each CreatedAtUtc below, so the
            // "today" count compares calendar days under the same offset.
            var today = DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);

            // The filters apply only to the returned list; the stats block counts over all, so
            // totals stay the same whatever status or kind is requested.
            var filtered = all.AsEnumerable();
            // Status and kind are exact, case-sensitive matches; a missing or blank parameter
            // leaves that filter off.
            if (!string.IsNullOrWhiteSpace(status)) filtered = filtered.Where(m => m.Status == status);
            if (!string.IsNullOrWhiteSpace(kind)) filtered = filtered.Where(m => m.Kind == kind);

            // The list size is take clamped to 1–1000, defaulting to 200: take=0 gives 1,
            // take=5000 gives 1000, and take is capped in practice by the 1,000 rows loaded.
            return Results.Ok(new
            {
                channel = new { name = sender.Name, live = sender.Live },
                stats = new
                {
                    total = all.Count,
                    today = all.Count(m => DateOnly.FromDateTime(m.CreatedAtUtc + Seed.Istanbul) == today),
                    sent = all.Count(m => m.Status == "Gönderildi"),
                    simulated = all.Count(m => m.Status == "Deneme"),
                    pending = all.Count(m => m.Status == "Bekliyor"),
                    skipped = all.Count(m => m.Status == "Atlandı"),
                    failed = all.Count(m => m.Status == "Hata")
                },
                messages = filtered.Take(Math.Clamp(take ?? 200, 1, 1000)).Select(Shape)
            });
        }).Requires("messages.send");

        // Returns each template's effective text, its built-in default and a preview rendered with
        // sample values, plus the reminder settings.
        api.MapGet("/messages/templates", async (AppDbContext db, ICurrentUser current) =>
        {
            // All settings rows are loaded into a dictionary keyed by Key; ToDictionaryAsync
            // throws if two rows share a key.
            var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value);
            // FirstAsync throws when no tenant matches the current user's TenantId, so this route
            // needs a resolved tenant.
            var tenant = await db.Tenants.FirstAsync(t => t.Id == current.TenantId);
            // A stored template is used only when it is non-null and has at least one character; a
            // missing or empty value falls back to the literal default, while whitespace-only text
            // counts as set.
            var appointment = settings.GetValueOrDefault("template.appointment")
                              is { Length: > 0 } a1 ? a1
                : "Sayın {sahip}, {hasta} için {tarih} saat {saat} randevunuz bulunmaktadır. {klinik} {telefon}";
            var vaccine = settings.GetValueOrDefault("template.vaccine")
                          is { Length: > 0 } a2 ? a2
                : "Sayın {sahip}, {hasta} için {asi} aşısının zamanı {tarih} tarihinde geliyor. Randevu için: {klinik} {telefon}";
            var booking = settings.GetValueOrDefault("template.bookingApproved")
                          is { Length: > 0 } a3 ? a3
                : "Sayın {sahip}, {hasta} için {tarih} saat {saat} randevunuz onaylandı. {klinik} {telefon}";
            var declined = settings.GetValueOrDefault("template.bookingDeclined")
                           is { Length: > 0 } a5 ? a5
                : "Sayın {sahip}, {hasta} için {tarih} saat {saat} randevu isteğiniz onaylanamadı. Uygun bir saat için lütfen arayın: {klinik} {telefon}";
            var debt = settings.GetValueOrDefault("template.debt")
                       is { Length: > 0 } a4 ? a4
                : "Sayın {sahip}, {klinik} kayıtlarında {tutar} tutarında ödenmemiş bakiyeniz görünmektedir. Bilgi ve ödeme için: {telefon}";
            var recall = settings.GetValueOrDefault("template.recall")
                         is { Length: > 0 } a6 ? a6
                : "Sayın {sahip}, {hasta} bir süredir kontrole gelmedi. Sağlık kontrolü ve aşı takibi için randevu alabilirsiniz: {klinik} {telefon}";
            // Sample values for the preview; klinik and telefon come from the real tenant record,
            // so previews show the clinic's actual name and phone.
            var sample = new Dictionary<string, string>
            {
                ["tutar"] = "₺1.250", ["sahip"] = "Ayşe Demir", ["hasta"] = "Luna", ["tarih"] = "27 Kasım Cuma",
                ["saat"] = "10:30", ["asi"] = "Kuduz", ["klinik"] = tenant.Name, ["telefon"] = tenant.Phone
            };
            // Each template entry repeats its default as fallback next to the current value, and
            // the notify flags default to "1", so a missing setting reads as on and only an exact
            // "1" keeps it on.
            return Results.Ok(new
            {
                placeholders = Messaging.Placeholders,
                maxLength = Messaging.MaxLength,
                templates = new[]
                {
                    new { key = "template.appointment", name = "Randevu hatırlatma", value = appointment,
                          fallback = "Sayın {sahip}, {hasta} için {tarih} saat {saat} randevunuz bulunmaktadır. {klinik} {telefon}",
                          preview = Messaging.Render(appointment, sample) },
                    new { key = "template.vaccine", name = "Aşı hatırlatma", value = vaccine,
                          fallback = "Sayın {sahip}, {hasta} için {asi} aşısının zamanı {tarih} tarihinde geliyor. Randevu için: {klinik} {telefon}",
                          preview = Messaging.Render(vaccine, sample) },
                    new { key = "template.bookingApproved", name = "Online randevu onayı", value = booking,
                          fallback = "Sayın {sahip}, {hasta} için {tarih} saat {saat} randevunuz onaylandı. {klinik} {telefon}",
                          preview = Messaging.Render(booking, sample) },
                    new { key = "template.bookingDeclined", name = "Online randevu reddi", value = declined,
                          fallback = "Sayın {sahip}, {hasta} için {tarih} saat {saat} randevu isteğiniz onaylanamadı. Uygun bir saat için lütfen arayın: {klinik} {telefon}",
                          preview = Messaging.Render(declined, sample) },
                    new { key = "template.debt", name = "Borç hatırlatma", value = debt,
                          fallback = "Sayın {sahip}, {klinik} kayıtlarında {tutar} tutarında ödenmemiş bakiyeniz görünmektedir. Bilgi ve ödeme için: {telefon}",
                          preview = Messaging.Render(debt, sample) },
                    new { key = "template.recall", name = "Geri çağırma", value = recall,
                          fallback = "Sayın {sahip}, {hasta} bir süredir kontrole gelmedi. Sağlık kontrolü ve aşı takibi için randevu alabilirsiniz: {klinik} {telefon}",
                          preview = Messaging.Render(recall, sample) }
                },
                remindDays = Messaging.RemindDays(settings.GetValueOrDefault("notify.remind")),
                appointmentOn = settings.GetValueOrDefault("notify.appointment", "1") == "1",
                vaccineOn = settings.GetValueOrDefault("notify.vaccine", "1") == "1",
                bookingOn = settings.GetValueOrDefault("notify.booking", "1") == "1"
            });
        }).Requires("messages.send");

        // Serbest ileti: sahibe elle yazılmış metin gönderilir.
        api.MapPost("/messages", async (ManualRequest req, AppDbContext db, ICurrentUser current,
            MessageSenders senders, CancellationToken ct) =>
        {
            // The sender is resolved before validation, so the lookup runs even for requests that
            // are then rejected.
            var sender = await senders.ForAsync(db, ct);
            // A null body becomes empty, and the length limit applies after trimming: a body of
            // only spaces is rejected as empty.
            var body = (req.Body ?? "").Trim();
            if (body.Length == 0) return AuthExtensions.Bad("İleti metni boş olamaz.");
            if (body.Length > Messaging.MaxLength)
                return AuthExtensions.Bad($"İleti en çok {Messaging.MaxLength} karakter olabilir.");
            Animal? animal = null;
            // When an AnimalId is given, the owner is taken from that animal and OwnerId is
            // ignored; an unknown animal yields a not-found response.
            if (req.AnimalId is { } animalId)
            {
                animal = await db.Animals.Include(a => a.Owner)
                    .FirstOrDefaultAsync(a => a.Id == animalId, ct);
                if (animal is null) return AuthExtensions.Missing("Hasta");
            }

            // Sahip hasta kaydından gelir; hasta seçilmediyse doğrudan sahip kaydından aranır.
            var owner = animal?.Owner ??
                        (req.OwnerId is { } ownerId
                            ? await db.Owners.FirstOrDefaultAsync(o => o.Id == ownerId, ct) : null);
            // Reached when neither id was given or the given OwnerId matched no owner.
            if (owner is null) return AuthExtensions.Bad("İletinin gideceği hasta ya da sahip seçilmeli.");

            // İleti izni vermemiş sahibe yazılmaz.
            if (!owner.MessagingConsent)
                return AuthExtensions.Bad(owner.FullName + " ileti izni vermemiş. İzin, sahip kaydından işaretlenebilir.");

            // NormalizePhone yields null for a number it cannot use, and the normalized form is
            // what gets stored on the message.
            var phone = Messaging.NormalizePhone(owner.Phone);
            if (phone is null) return AuthExtensions.Bad(owner.FullName + " için kayıtlı geçerli bir cep telefonu yok.");

            // Status, Provider and the send fields are not set here; DispatchAsync fills them from
            // the sender's result.
            var message = new OutboundMessage
            {
                Kind = "Serbest ileti",
                OwnerId = owner.Id,
                AnimalId = animal?.Id,
                RecipientName = owner.FullName,
                AnimalName = animal?.Name ?? "",
                Phone = phone,
                Body = body,
                CreatedByName = current.UserName
            };
            // Adding before dispatch keeps the message tracked, so the status set by DispatchAsync
            // is saved together with the log entry at SaveChangesAsync.
            db.Messages.Add(message);
            await Messaging.DispatchAsync(message, sender, ct);          // gönderim
            // The log records the resulting status and marks sends from a non-live sender as not
            // actually sent.
            db.Log("İleti", "Sahip", owner.Id,
                $"{owner.FullName}: {message.Status}" + (sender.Live ? "" : " (deneme sağlayıcısı, gönderilmedi)"));
            await db.SaveChangesAsync(ct);
            // The Location path is built from message.Id after saving, and the body is the same
            // Shape used by the list.
            return Results.Created($"/api/v1/messages/{message.Id}", Shape(message));
        }).Requires("messages.send");

        // Hatırlatmaları şimdi üretir ve gönderir.
        api.MapPost("/messages/run", async (AppDbContext db, ICurrentUser current, MessageSenders senders,
            CancellationToken ct) =>
        {
            var sender = await senders.ForAsync(db, ct);
            // RunAsync builds and dispatches the reminders and returns the counts; nothing is
            // written until SaveChangesAsync below.
            var run = await Messaging.RunAsync(db, current.TenantId ?? Guid.Empty, sender,
                current.UserName, ct);
            // The counts go to the activity log before saving, so the run's messages and its log
            // line are stored in one SaveChangesAsync call.
            db.Log("Hatırlatma", "İleti", "-", $"{run.Created} ileti üretildi, {run.Sent} gönderildi, {run.Simulated} deneme, {run.Skipped} atlandı, {run.Failed} hata");
            await db.SaveChangesAsync(ct);
            return Results.Ok(new { run.Created, run.Sent, run.Simulated, run.Skipped, run.Failed, channel = sender.Name, live = sender.Live });
        }).Requires("messages.send");

        // Re-dispatches one message through the current sender, which may differ from the one
        // first used.
        api.MapPost("/messages/{id:guid}/retry", async (Guid id, AppDbContext db, MessageSenders senders,
            CancellationToken ct) =>
        {
            var sender = await senders.ForAsync(db, ct);
            var message = await db.Messages.FirstOrDefaultAsync(m => m.Id == id, ct);
            if (message is null) return AuthExtensions.Missing("İleti");
            // Only messages in the "Hata" status can be retried; any other status, including sent
            // or simulated, gets a bad-request response.
            if (message.Status != "Hata") return AuthExtensions.Bad("Yalnızca hata almış iletiler yeniden denenir.");
            await Messaging.DispatchAsync(message, sender, ct);
            // Saving persists whatever DispatchAsync changed on the tracked message; this route
            // writes no activity log entry.
            await db.SaveChangesAsync(ct);
            return Results.Ok(Shape(message));
        }).Requires("messages.send");
    }

    /// <summary>
    /// The url field is computed on each call rather than stored: it is null when the saved phone
    /// no longer normalizes, otherwise a WhatsApp link with the body.
    /// </summary>
    private static object Shape(OutboundMessage m) => new
    {
        m.Id, m.Channel, m.Kind, m.RecipientName, m.AnimalName, m.AnimalId, m.OwnerId,
        m.Phone, m.Body, m.Status, m.Error, m.Provider, m.CreatedAtUtc, m.SentAtUtc, m.Attempts,
        m.CreatedByName,
        // Telefon geçerliyse WhatsApp bağlantısı da döner.
        url = Messaging.NormalizePhone(m.Phone) is { } phone ? Messaging.WhatsAppUrl(phone, m.Body) : null
    };

    // POST /messages gövdesi.
    public sealed record ManualRequest(Guid? AnimalId, Guid? OwnerId, string Body);
}
