/*
 * Covers outgoing messages: free-text messages to an animal's owner, reminder runs triggered by
 * hand and by ReminderWorker, retrying failed messages, template previews and the SMS provider
 * settings. No live provider is configured, so every send goes through the built-in trial sender
 * and is stored with status Deneme. Reminders are tied to their vaccination through a DedupeKey
 * that begins with asi: and the vaccination id. That key lets the tests find each reminder and
 * keeps a second run from queuing it again. The worker is built by hand from the host's services
 * so a pass can be run at chosen clock times.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WELVOLIA.Api;
using WELVOLIA.Api.Endpoints;
using WELVOLIA.Domain.Entities;

namespace WELVOLIA.Tests;

/// <summary>Messages, templates, reminders (by hand and by the worker) and the SMS provider settings.</summary>
public class MessagingTests(JobHost fx) : IClassFixture<JobHost>
{
    TestHost H => fx.Host;

    /// <summary>
    /// Loads an animal together with its owner, so tests can reach OwnerId and the owner's phone.
    /// </summary>
    Task<Animal> AnimalAsync(string name) => H.DbAsync(db => db.Animals.Include(a => a.Owner).FirstAsync(a => a.Name == name));

    [Fact]
    public async Task Free_text_message_goes_through_the_trial_sender_and_is_listed()
    {
        var client = await H.SignInAsync(TestHost.Reception);
        var luna = await AnimalAsync("Luna");
        var sent = await client.PostAsJsonAsync("/api/v1/messages", new { animalId = luna.Id, body = "Luna'nın tahlil sonuçları hazır." });
        Assert.Equal(HttpStatusCode.Created, sent.StatusCode);
        var message = await sent.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Deneme", message.GetProperty("status").GetString());
        // The phone is the owner's number in the normalized form the sender stores, not as it was
        // typed.
        Assert.Equal("905550101122", message.GetProperty("phone").GetString());

        // The feed can be filtered by status and also reports whether the channel is live.
        var feed = await client.GetFromJsonAsync<JsonElement>("/api/v1/messages?status=Deneme");
        Assert.False(feed.GetProperty("channel").GetProperty("live").GetBoolean());
        Assert.Contains(feed.GetProperty("messages").EnumerateArray(), m => m.GetProperty("id").GetGuid() == message.GetProperty("id").GetGuid());

        // A body of only whitespace is refused, and so is one of 613 characters.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/messages", new { animalId = luna.Id, body = "  " })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/messages", new { animalId = luna.Id, body = new string('a', 613) })).StatusCode);
        var boncuk = await AnimalAsync("Boncuk");
        // Turning off consent for this owner makes sending to them refused; the change stays in
        // the shared database for the rest of the class.
        await H.DbAsync(async db => { (await db.Owners.FirstAsync(o => o.Id == boncuk.OwnerId)).MessagingConsent = false; return await db.SaveChangesAsync(); });
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/messages", new { animalId = boncuk.Id, body = "Merhaba" })).StatusCode);
    }

    [Fact]
    public async Task Run_queues_due_reminders_once_and_retry_resends_only_failures()
    {
        var client = await H.SignInAsync(TestHost.Vet);
        var tarcin = await AnimalAsync("Tarçın");
        var shot = await H.DbAsync(async db =>
        {
            // A vaccination due today, so the run must pick it up.
            var v = new Vaccination { AnimalId = tarcin.Id, VaccineName = "Karma aşı", DueOn = Ledger.Today };
            db.Vaccinations.Add(v);
            await db.SaveChangesAsync();
            return v.Id;
        });
        var run = await (await client.PostAsJsonAsync("/api/v1/messages/run", new { })).Content.ReadFromJsonAsync<JsonElement>();
        // Other due items in the shared database may be queued too, so the count is only required
        // to be at least one; every created message is simulated by the trial sender.
        Assert.True(run.GetProperty("created").GetInt32() >= 1);
        Assert.Equal(run.GetProperty("created").GetInt32(), run.GetProperty("simulated").GetInt32());
        // SingleAsync shows that the run made exactly one message for this vaccination.
        var reminder = await H.DbAsync(db => db.Messages.SingleAsync(m => m.DedupeKey!.StartsWith($"asi:{shot}")));
        Assert.Equal(("Aşı hatırlatma", "Deneme", "905550105960"), (reminder.Kind, reminder.Status, reminder.Phone));
        var again = await (await client.PostAsJsonAsync("/api/v1/messages/run", new { })).Content.ReadFromJsonAsync<JsonElement>();
        // A second run creates nothing, because each due item already has its message.
        Assert.Equal(0, again.GetProperty("created").GetInt32());

        var failed = await H.DbAsync(async db =>
        {
            // A failed message inserted directly with one attempt, so retry can be exercised.
            var m = new OutboundMessage { Phone = "905550101122", Body = "x", Status = "Hata", Error = "Sağlayıcı 500 döndü.", Attempts = 1 };
            db.Messages.Add(m);
            await db.SaveChangesAsync();
            return m.Id;
        });
        var retried = await (await client.PostAsJsonAsync($"/api/v1/messages/{failed}/retry", new { })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Deneme", retried.GetProperty("status").GetString());
        // Retry resends through the trial sender and raises the attempt count from 1 to 2;
        // retrying again is refused because the message is no longer failed.
        Assert.Equal(2, retried.GetProperty("attempts").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/v1/messages/{failed}/retry", new { })).StatusCode);
    }

    [Fact]
    public async Task Templates_preview_with_the_clinic_signature()
    {
        var client = await H.SignInAsync(TestHost.Reception);
        var t = await client.GetFromJsonAsync<JsonElement>("/api/v1/messages/templates");
        var debt = t.GetProperty("templates").EnumerateArray().First(x => x.GetProperty("key").GetString() == "template.debt");
        // The debt template preview is filled with sample values and ends with the clinic's phone
        // as a signature; remindDays reports a lead of one day.
        Assert.Equal("Sayın Ayşe Demir, WELVOLIA Merkez Klinik kayıtlarında ₺1.250 tutarında ödenmemiş bakiyeniz görünmektedir. Bilgi ve ödeme için: 0 (212) 555 01 01",
            debt.GetProperty("preview").GetString());
        Assert.Equal(1, t.GetProperty("remindDays").GetInt32());
    }

    [Fact]
    public async Task Provider_settings_save_the_desktop_form_guard_secrets_and_versions_and_test_with_the_trial_sender()
    {
        var admin = await H.SignInAsync(TestHost.Admin);
        // Reading the provider settings needs admin rights; reception is forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await H.SignInAsync(TestHost.Reception)).GetAsync("/api/v1/messaging/config")).StatusCode);
        var config = await admin.GetFromJsonAsync<JsonElement>("/api/v1/messaging/config");
        Assert.Equal("Deneme", config.GetProperty("provider").GetString());
        // With nothing saved yet, the provider is the trial sender and saved is false.
        Assert.False(config.GetProperty("saved").GetBoolean());

        // The desktop's settings form, NetGSM without a password: refused.
        var noPassword = await admin.PutAsJsonAsync("/api/v1/messaging/config", new { provider = "NetGSM", username = "8501234567", sender = "KLINIK", iysFilter = "NONE", sandbox = true, url = "", version = (long?)null });
        Assert.Equal(HttpStatusCode.BadRequest, noPassword.StatusCode);
        // With a password the save succeeds. The reply echoes the username and filter, states only
        // that a password is set, and its raw text does not contain the password.
        var saved = await (await admin.PutAsJsonAsync("/api/v1/messaging/config", new { provider = "NetGSM", username = "8501234567", password = "gizli", sender = "KLINIK", iysFilter = "BRAND", sandbox = true, url = "", version = (long?)null }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("8501234567", saved.GetProperty("netGsm").GetProperty("username").GetString());
        Assert.Equal("BRAND", saved.GetProperty("netGsm").GetProperty("iysFilter").GetString());
        Assert.True(saved.GetProperty("netGsm").GetProperty("passwordSet").GetBoolean());
        Assert.DoesNotContain("gizli", saved.GetRawText());
        // The returned version must accompany the next save.
        var version = saved.GetProperty("version").GetInt64();

        // Back to the built-in trial sender; a save based on the old version is a conflict.
        var trial = await admin.PutAsJsonAsync("/api/v1/messaging/config", new { provider = "Deneme", version });
        Assert.Equal(HttpStatusCode.OK, trial.StatusCode);
        // A save with the current version succeeds and moves the version on, so repeating it with
        // the same old version is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsJsonAsync("/api/v1/messaging/config", new { provider = "Deneme", version })).StatusCode);

        // With no phone, the test only checks the configuration, which succeeds but reports not
        // live. With a mobile number it succeeds without delivering, and the other number is
        // refused.
        var verify = await (await admin.PostAsJsonAsync("/api/v1/messaging/config/test", new { })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(verify.GetProperty("ok").GetBoolean());
        Assert.False(verify.GetProperty("live").GetBoolean());
        var test = await (await admin.PostAsJsonAsync("/api/v1/messaging/config/test", new { phone = "0555 123 45 67" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(test.GetProperty("ok").GetBoolean());
        Assert.False(test.GetProperty("delivered").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/v1/messaging/config/test", new { phone = "0212 555 01 01" })).StatusCode);
    }

    [Fact]
    public async Task Reminder_worker_queues_and_sends_only_in_its_hours()
    {
        var zeytin = await AnimalAsync("Zeytin");
        var shot = await H.DbAsync(async db =>
        {
            // A vaccination due tomorrow, used to see when the worker queues its reminder.
            var v = new Vaccination { AnimalId = zeytin.Id, VaccineName = "Kuduz", DueOn = Ledger.Today.AddDays(1) };
            db.Vaccinations.Add(v);
            await db.SaveChangesAsync();
            return v.Id;
        });
        // The worker is constructed directly from the host's scope factory, senders and
        // configuration plus a null logger, so PassAsync can be run with chosen times.
        var worker = new ReminderWorker(H.Services.GetRequiredService<IServiceScopeFactory>(), H.Services.GetRequiredService<MessageSenders>(),
            H.Services.GetRequiredService<IConfiguration>(), NullLogger<ReminderWorker>.Instance);
        Task<OutboundMessage?> Reminder() => H.DbAsync(db => db.Messages.FirstOrDefaultAsync(m => m.DedupeKey!.StartsWith($"asi:{shot}")));

        // Passes at 08:30 and at 20:00 queue nothing, so both times fall outside the worker's
        // sending hours.
        await worker.PassAsync(Ledger.Today.ToDateTime(new TimeOnly(8, 30)), CancellationToken.None);
        Assert.Null(await Reminder());
        await worker.PassAsync(Ledger.Today.ToDateTime(new TimeOnly(20, 0)), CancellationToken.None);
        Assert.Null(await Reminder());

        // A pass at 09:00 queues the reminder and sends it through the trial sender; it is marked
        // as created automatically and names the vaccine in its body.
        await worker.PassAsync(Ledger.Today.ToDateTime(new TimeOnly(9, 0)), CancellationToken.None);
        var reminder = await Reminder();
        Assert.NotNull(reminder);
        Assert.Equal("Deneme", reminder.Status);
        Assert.Equal("Otomatik", reminder.CreatedByName);
        Assert.Contains("Kuduz aşısının zamanı", reminder.Body);
    }
}
