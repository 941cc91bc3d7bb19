/*
 * Drives appointments and online booking through the HTTP API of one JobHost shared by every test
 * in the class, so data written by one test stays for the next. Each test therefore books on its
 * own day (40, 41, or the first free day from 2 on). The settings test puts back a type list the
 * public request test relies on. Results are read from the JSON replies, and where a reply does
 * not show them, from the database via DbAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace WELVOLIA.Tests;

/// <summary>Day calendar, booking and changing appointments; online booking settings, the public page, slots and requests.</summary>
public class AppointmentBookingTests(JobHost fx) : IClassFixture<JobHost>
{
    /// <summary>
    /// Today in UTC+3 plus daysAhead, as yyyy-MM-dd. At 22:30 UTC the clock here already reads
    /// 01:30 of the next day, so Day(0) is the next UTC date.
    /// </summary>
    private static string Day(int daysAhead) => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3)).AddDays(daysAhead).ToString("yyyy-MM-dd");

    [Fact]
    public async Task Appointment_is_booked_shown_on_the_day_and_moved()
    {
        var c = await fx.Host.SignInAsync(TestHost.Reception);
        // Day 40 is used only by this test, which keeps the Assert.Single below true even though
        // the fixture is shared.
        var day = Day(40);
        var book = await c.PostAsJsonAsync("/api/v1/appointments", new { date = day, start = "10:00", durationMinutes = 30, resource = 1, displayName = "Misket", ownerName = "Ece T.", type = "Aşı" });
        Assert.Equal(HttpStatusCode.Created, book.StatusCode);
        var a = await book.Content.ReadFromJsonAsync<JsonElement>();
        var id = a.GetProperty("id").GetString();

        var list = await c.GetFromJsonAsync<JsonElement>($"/api/v1/appointments?date={day}");
        var item = Assert.Single(list.GetProperty("items").EnumerateArray());
        Assert.Equal("10:00", item.GetProperty("start").GetString());
        Assert.Equal(1, list.GetProperty("counts").GetProperty("planned").GetInt32());

        // The version from the created card is sent with the move, and the server accepts it as
        // current. Date and name are not sent and must survive unchanged, as the asserts below
        // check.
        var move = await c.PatchAsJsonAsync($"/api/v1/appointments/{id}", new { start = "11:30", resource = 2, version = a.GetProperty("version").GetInt64() });
        Assert.Equal(HttpStatusCode.OK, move.StatusCode);
        var moved = await move.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("11:30", moved.GetProperty("start").GetString());
        Assert.Equal(day, moved.GetProperty("date").GetString());
        Assert.Equal("Misket", moved.GetProperty("displayName").GetString());
        // The card the move started from is now stale.
        var stale = await c.PatchAsJsonAsync($"/api/v1/appointments/{id}", new { status = "İptal", version = a.GetProperty("version").GetInt64() });
        // The version sent is the one from before the move, which the move advanced, so the change
        // is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);

        // The month's marks reach its last day, also after a shorter month.
        var last = new DateOnly(DateTime.UtcNow.Year + 1, 3, 31).ToString("yyyy-MM-dd");
        Assert.Equal(HttpStatusCode.Created, (await c.PostAsJsonAsync("/api/v1/appointments", new { date = last, start = "10:00", displayName = "Pamuk" })).StatusCode);
        // last[..8] keeps "yyyy-03-", so adding "01" asks for the first of the month. The month's
        // markedDays must still include 31.
        var month = await c.GetFromJsonAsync<JsonElement>($"/api/v1/appointments?date={last[..8]}01");
        Assert.Contains(31, month.GetProperty("markedDays").EnumerateArray().Select(d => d.GetInt32()));
    }

    [Fact]
    public async Task Booking_refuses_clashes_and_bad_values()
    {
        var c = await fx.Host.SignInAsync(TestHost.Reception);
        var day = Day(41);
        Assert.Equal(HttpStatusCode.Created, (await c.PostAsJsonAsync("/api/v1/appointments", new { date = day, start = "14:00", durationMinutes = 60, displayName = "Bal" })).StatusCode);
        var clash = await c.PostAsJsonAsync("/api/v1/appointments", new { date = day, start = "14:30", displayName = "Şeker" });
        // The 14:30 request starts inside 14:00–15:00 in the same default room, so it clashes. The
        // problem detail names the booking in the way, "Bal".
        Assert.Equal(HttpStatusCode.Conflict, clash.StatusCode);
        Assert.Contains("Bal", (await clash.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());
        // Another room is free.
        var other = await c.PostAsJsonAsync("/api/v1/appointments", new { date = day, start = "14:30", resource = 1, displayName = "Şeker" });
        Assert.Equal(HttpStatusCode.Created, other.StatusCode);
        // Moving it into the busy room clashes too; cancelling it does not.
        var id = (await other.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // The patch sends no version and still reaches the clash check, which refuses resource 0
        // because Bal holds it at that time.
        Assert.Equal(HttpStatusCode.Conflict, (await c.PatchAsJsonAsync($"/api/v1/appointments/{id}", new { resource = 0 })).StatusCode);
        // The same move is accepted when the status becomes İptal in the same patch, so a
        // cancelled appointment is not held to the clash rule.
        Assert.Equal(HttpStatusCode.OK, (await c.PatchAsJsonAsync($"/api/v1/appointments/{id}", new { resource = 0, status = "İptal" })).StatusCode);

        // Each call here breaks one rule: 600 minutes is past the allowed length, the second lacks
        // displayName, and "Uçtu" is not a known status.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/v1/appointments", new { date = day, start = "09:00", durationMinutes = 600, displayName = "X" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/v1/appointments", new { date = day, start = "09:00" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PatchAsJsonAsync($"/api/v1/appointments/{id}", new { status = "Uçtu" })).StatusCode);
    }

    [Fact]
    public async Task Booking_settings_are_for_settings_managers_and_a_new_link_drops_the_old()
    {
        var vet = await fx.Host.SignInAsync(TestHost.Vet);
        Assert.Equal(HttpStatusCode.Forbidden, (await vet.GetAsync("/api/v1/booking/settings")).StatusCode);

        var admin = await fx.Host.SignInAsync(TestHost.Admin);
        var on = await (await admin.PutAsJsonAsync("/api/v1/booking/settings", new { enabled = true })).Content.ReadFromJsonAsync<JsonElement>();
        var key = on.GetProperty("key").GetString()!;
        Assert.True(on.GetProperty("enabled").GetBoolean());
        // The types list keeps only known types, so "Uydurma" is dropped, and the note is trimmed
        // of its surrounding spaces.
        var saved = await (await admin.PutAsJsonAsync("/api/v1/booking/settings", new { types = new[] { "Aşı", "Uydurma" }, note = " 10 dk önce gelin " })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(["Aşı"], saved.GetProperty("types").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal("10 dk önce gelin", saved.GetProperty("note").GetString());

        // An anonymous client reaches the public page by key alone and sees the clinic name and
        // the saved types.
        var page = await fx.Host.Client().GetFromJsonAsync<JsonElement>($"/api/v1/public/booking/{key}");
        Assert.Equal("WELVOLIA Merkez Klinik", page.GetProperty("clinic").GetProperty("name").GetString());
        Assert.Equal(["Aşı"], page.GetProperty("types").EnumerateArray().Select(t => t.GetString()));

        var renewed = await (await admin.PostAsJsonAsync("/api/v1/booking/settings/new-link", new { })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.NotEqual(key, renewed.GetProperty("key").GetString());
        // The old key now gives 404, so a renewed link fully replaces the previous one.
        Assert.Equal(HttpStatusCode.NotFound, (await fx.Host.Client().GetAsync($"/api/v1/public/booking/{key}")).StatusCode);
        // Puts Muayene back into the type list. The fixture is shared, and the public request test
        // books type Muayene after this test saved only Aşı.
        await admin.PutAsJsonAsync("/api/v1/booking/settings", new { types = new[] { "Muayene", "Aşı", "Kontrol" } });
    }

    [Fact]
    public async Task Public_request_takes_a_free_slot_and_approval_notifies_the_owner()
    {
        var admin = await fx.Host.SignInAsync(TestHost.Admin);
        // Enabling returns the current key, whether or not an earlier test already switched
        // booking on.
        var key = (await (await admin.PutAsJsonAsync("/api/v1/booking/settings", new { enabled = true })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("key").GetString();
        var web = fx.Host.Client();

        string day = "", slot = "";
        // Looks from two days ahead for the first day that offers any slot, and stops at the first
        // one found. The assert below fails the test if days 2 to 9 have none.
        for (var i = 2; i < 10 && slot.Length == 0; i++)
        {
            day = Day(i);
            var slots = await web.GetFromJsonAsync<JsonElement>($"/api/v1/public/booking/{key}/slots?date={day}");
            slot = slots.GetProperty("slots").EnumerateArray().Select(s => s.GetString()!).FirstOrDefault() ?? "";
        }
        Assert.NotEqual("", slot);
        // website is the bot trap field. It is left null for real requests.
        object Request(string phone, string? website = null) => new { date = day, start = slot, type = "Muayene", petName = "Pofuduk", species = "Kedi", ownerName = "Gül Ak", phone, consent = true, website };

        // The 0212 number is refused with 400, while the 0555 number below is accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await web.PostAsJsonAsync($"/api/v1/public/booking/{key}", Request("0212 555 01 01"))).StatusCode);
        // The bot trap answers as if received but stores nothing.
        Assert.Equal(HttpStatusCode.OK, (await web.PostAsJsonAsync($"/api/v1/public/booking/{key}", Request("0555 800 00 01", "http://spam"))).StatusCode);
        var sent = await web.PostAsJsonAsync($"/api/v1/public/booking/{key}", Request("0555 800 00 01"));
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);

        // SingleAsync proves the trapped request stored nothing, since exactly one online Pofuduk
        // appointment exists. It waits for approval.
        var booked = await fx.Host.DbAsync(db => db.Appointments.SingleAsync(a => a.Source == "Online" && a.DisplayName == "Pofuduk"));
        Assert.Equal("Onay bekliyor", booked.Status);

        // The slot is no longer offered once both rooms are taken: book the other room, then ask again.
        var c = await fx.Host.SignInAsync(TestHost.Reception);
        // 1 - booked.Resource picks the other of rooms 0 and 1; a request that landed in 0 books
        // room 1 here.
        await c.PostAsJsonAsync("/api/v1/appointments", new { date = day, start = slot, resource = 1 - booked.Resource, displayName = "Yerinde" });
        // With both rooms taken at that start, a new public request for the slot is refused with
        // 409.
        Assert.Equal(HttpStatusCode.Conflict, (await web.PostAsJsonAsync($"/api/v1/public/booking/{key}", Request("0555 800 00 02"))).StatusCode);

        // Approving means setting the status to Planlandı, and the reply carries a notice.
        var approve = await c.PatchAsJsonAsync($"/api/v1/appointments/{booked.Id}", new { status = "Planlandı" });
        Assert.NotNull((await approve.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("notice").GetString());
        // The owner's message is stored with the number normalised: 0555 800 00 01 loses its
        // spaces and leading 0 and gains 90, becoming 905558000001.
        Assert.True(await fx.Host.DbAsync(db => db.Messages.AnyAsync(m => m.Kind == "Online randevu" && m.Phone == "905558000001")));
    }
}
