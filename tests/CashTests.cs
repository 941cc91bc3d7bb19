/*
 * Exercises the cash desk over HTTP: registers are created with NewRegister and then found by name
 * on the desk summary with Register, whose card carries the id, balance, today's in and out totals
 * and the closing flag. Each test signs in as a role, posts entries, transfers or closings, and
 * rereads the card to check the effect. xUnit shares one JobHost fixture across the class, so each
 * test creates and uses its own named register.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace WELVOLIA.Tests;

/// <summary>Cash desk: registers, manual entries, transfers and the day closing.</summary>
public class CashTests(JobHost fx) : IClassFixture<JobHost>
{
    /// <summary>
    /// Reads the fixture's TestHost; every client in the class is signed in through it.
    /// </summary>
    TestHost H => fx.Host;

    /// <summary>
    /// Fetches the whole desk summary and takes the first register whose name matches exactly.
    /// First throws when nothing matches, so a missing create or a rename fails the test here. The
    /// card is a snapshot, which is why tests call this again after every change.
    /// </summary>
    static async Task<JsonElement> Register(HttpClient client, string name)
    {
        var desk = await client.GetFromJsonAsync<JsonElement>("/api/v1/cash");
        return desk.GetProperty("registers").EnumerateArray().First(r => r.GetProperty("name").GetString() == name);
    }

    /// <summary>
    /// Creates a cash register that accepts only "Nakit" and returns the raw response, so callers
    /// can assert Created, Forbidden or Conflict.
    /// </summary>
    static async Task<HttpResponseMessage> NewRegister(HttpClient client, string name) =>
        await client.PostAsJsonAsync("/api/v1/cash/registers", new { name, kind = "Nakit", methods = new[] { "Nakit" } });

    [Fact]
    public async Task Manual_entry_moves_the_balance_and_the_ledger_runs_from_the_opening()
    {
        var client = await H.SignInAsync(TestHost.Admin);
        // Creation must succeed first, or the lookup on the next line throws.
        Assert.Equal(HttpStatusCode.Created, (await NewRegister(client, "Defter Kasası")).StatusCode);
        var id = (await Register(client, "Defter Kasası")).GetProperty("id").GetGuid();

        // These two entries give the balance traced below: 500 in, then 120 out.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/v1/cash/entries", new { registerId = id, amount = 500m, direction = "in", note = "Açılış" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/v1/cash/entries", new { registerId = id, amount = 120m, direction = "out", note = "Kargo" })).StatusCode);
        // A direction other than "in" or "out" is rejected.
        var bad = await client.PostAsJsonAsync("/api/v1/cash/entries", new { registerId = id, amount = 10m, direction = "yana", note = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // A note made only of whitespace is rejected, and neither rejected post moves the balance.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/cash/entries", new { registerId = id, amount = 10m, direction = "in", note = " " })).StatusCode);

        var card = await Register(client, "Defter Kasası");
        // 500 − 120 = 380, and the day totals are summed by direction: 500 in, 120 out.
        Assert.Equal(380m, card.GetProperty("balance").GetDecimal());
        Assert.Equal(500m, card.GetProperty("todayIn").GetDecimal());
        Assert.Equal(120m, card.GetProperty("todayOut").GetDecimal());

        // The day is taken with the Seed.Istanbul offset, and the 30-day window ends on that day,
        // so both entries fall inside it.
        var today = DateOnly.FromDateTime(DateTime.UtcNow + Infrastructure.Seed.Istanbul);
        var ledger = await client.GetFromJsonAsync<JsonElement>($"/api/v1/cash/entries?registerId={id}&from={today.AddDays(-30):yyyy-MM-dd}&to={today:yyyy-MM-dd}");
        Assert.Equal(380m, ledger.GetProperty("net").GetDecimal());
        // Items come newest first, each carrying the running balance after it: 380 after the 120
        // out, 500 after the 500 opening.
        Assert.Equal(new[] { 380m, 500m }, ledger.GetProperty("items").EnumerateArray().Select(e => e.GetProperty("balance").GetDecimal()));
        // Viewed from tomorrow, today's movements are the opening balance.
        ledger = await client.GetFromJsonAsync<JsonElement>($"/api/v1/cash/entries?registerId={id}&from={today.AddDays(1):yyyy-MM-dd}");
        Assert.Equal(380m, ledger.GetProperty("opening").GetDecimal());
        // Nothing is dated tomorrow, so the window holds no entries, only the carried opening.
        Assert.Equal(0, ledger.GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Transfer_moves_money_between_registers_but_never_below_zero()
    {
        // Reception posts entries and transfers here, while only the admin may create registers,
        // as the last test shows.
        var client = await H.SignInAsync(TestHost.Reception);
        var admin = await H.SignInAsync(TestHost.Admin);
        await NewRegister(admin, "Devir A");
        await NewRegister(admin, "Devir B");
        var a = (await Register(client, "Devir A")).GetProperty("id").GetGuid();
        var b = (await Register(client, "Devir B")).GetProperty("id").GetGuid();
        // A now holds 300 and B holds nothing.
        await client.PostAsJsonAsync("/api/v1/cash/entries", new { registerId = a, amount = 300m, direction = "in", note = "Yatırılan" });

        // 300.01 is one kuruş more than A holds, so the transfer is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/cash/transfers", new { fromId = a, toId = b, amount = 300.01m })).StatusCode);
        // A transfer from a register to itself is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/cash/transfers", new { fromId = a, toId = a, amount = 10m })).StatusCode);
        var moved = await client.PostAsJsonAsync("/api/v1/cash/transfers", new { fromId = a, toId = b, amount = 300m, note = "Banka" });
        Assert.Equal(HttpStatusCode.OK, moved.StatusCode);

        // Moving the full 300 leaves A at exactly zero, which is allowed.
        Assert.Equal(0m, (await Register(client, "Devir A")).GetProperty("balance").GetDecimal());
        Assert.Equal(300m, (await Register(client, "Devir B")).GetProperty("balance").GetDecimal());
    }

    [Fact]
    public async Task Closing_compares_counted_with_the_ledger_and_books_the_difference()
    {
        var client = await H.SignInAsync(TestHost.Reception);
        await NewRegister(await H.SignInAsync(TestHost.Admin), "Sayım Kasası");
        var id = (await Register(client, "Sayım Kasası")).GetProperty("id").GetGuid();
        // The ledger now expects 1250.
        await client.PostAsJsonAsync("/api/v1/cash/entries", new { registerId = id, amount = 1250m, direction = "in", note = "Gün içi" });

        // The count differs from the ledger, so a closing without a note is refused.
        var noReason = await client.PostAsJsonAsync("/api/v1/cash/closings", new { registerId = id, counted = 1200m });
        Assert.Equal(HttpStatusCode.BadRequest, noReason.StatusCode);
        var closed = await (await client.PostAsJsonAsync("/api/v1/cash/closings", new { registerId = id, counted = 1200m, note = "Bozuk para" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1250m, closed.GetProperty("expected").GetDecimal());
        // difference = counted − expected = 1200 − 1250 = −50.
        Assert.Equal(-50m, closed.GetProperty("difference").GetDecimal());

        var card = await Register(client, "Sayım Kasası");
        // The −50 is booked, so the balance now equals the counted 1200 and the day is marked
        // closed.
        Assert.Equal(1200m, card.GetProperty("balance").GetDecimal());
        Assert.True(card.GetProperty("todayClosed").GetBoolean());
        // A count that matches needs no reason and books nothing.
        closed = await (await client.PostAsJsonAsync("/api/v1/cash/closings", new { registerId = id, counted = 1200m })).Content.ReadFromJsonAsync<JsonElement>();
        // 1200 − 1200 = 0.
        Assert.Equal(0m, closed.GetProperty("difference").GetDecimal());
        Assert.Equal(1200m, (await Register(client, "Sayım Kasası")).GetProperty("balance").GetDecimal());
    }

    [Fact]
    public async Task Registers_are_kept_by_admins_unique_and_archived_only_when_empty()
    {
        var admin = await H.SignInAsync(TestHost.Admin);
        // Reception is Forbidden; only admins maintain registers.
        Assert.Equal(HttpStatusCode.Forbidden, (await NewRegister(await H.SignInAsync(TestHost.Reception), "Resepsiyon")).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await NewRegister(admin, "Eczane Kasası")).StatusCode);
        // A name differing only in letter case counts as a duplicate.
        Assert.Equal(HttpStatusCode.Conflict, (await NewRegister(admin, "eczane kasası")).StatusCode);
        var id = (await Register(admin, "Eczane Kasası")).GetProperty("id").GetGuid();

        // The PATCH renames the register, switches its kind to POS and sends two methods.
        var renamed = await admin.PatchAsJsonAsync($"/api/v1/cash/registers/{id}", new { name = "Eczane POS", kind = "POS", methods = new[] { "Kart", "Çek" } });
        Assert.Equal(HttpStatusCode.OK, renamed.StatusCode);
        // From now on the card is found only by its new name.
        var card = await Register(admin, "Eczane POS");
        // Of the two methods sent, only "Kart" is kept.
        Assert.Equal(new[] { "Kart" }, card.GetProperty("methods").EnumerateArray().Select(m => m.GetString()));

        await admin.PostAsJsonAsync("/api/v1/cash/entries", new { registerId = id, amount = 5m, direction = "in", note = "Deneme" });
        // A balance of 5 blocks the delete with Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.DeleteAsync($"/api/v1/cash/registers/{id}")).StatusCode);
        await admin.PostAsJsonAsync("/api/v1/cash/entries", new { registerId = id, amount = 5m, direction = "out", note = "Geri" });
        // The opposite entry brings the balance back to 0, so the delete succeeds.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/v1/cash/registers/{id}")).StatusCode);
        var desk = await admin.GetFromJsonAsync<JsonElement>("/api/v1/cash");
        // The deleted register no longer appears on the desk.
        Assert.DoesNotContain(desk.GetProperty("registers").EnumerateArray(), r => r.GetProperty("id").GetGuid() == id);
    }
}
