/*
 * Drives the finance API over HTTP as signed-in staff and checks each reply against the database,
 * read through H.DbAsync. All tests share one JobHost fixture, so the database carries over from
 * test to test. Because of that, stock and invoice counts are compared with values read at the
 * start of each test rather than fixed numbers, and tests that need a clean owner create one.
 * Sales move stock and book payments into cash registers, and expenses book negative cash entries.
 * Debt reminders depend on the owner's consent and balance, and the statement splits activity into
 * an opening balance and in-range entries.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Api.Endpoints;
using WELVOLIA.Domain.Entities;

namespace WELVOLIA.Tests;

/// <summary>Sales, payments, expenses, debtors and the owner statement, as the desktop calls them.</summary>
public class FinanceTests(JobHost fx) : IClassFixture<JobHost>
{
    /// <summary>
    /// The host belongs to the class fixture, so every test here works on the same server and the
    /// same database.
    /// </summary>
    TestHost H => fx.Host;

    /// <summary>
    /// Looks up a seeded owner by exact full name; FirstAsync throws if the seed lacks that owner,
    /// so the test fails before any request is sent.
    /// </summary>
    Task<Guid> OwnerAsync(string name) => H.DbAsync(db => db.Owners.Where(o => o.FullName == name).Select(o => o.Id).FirstAsync());
    /// <summary>
    /// Reads the product so that expected totals come from its current SalePrice rather than a
    /// fixed price.
    /// </summary>
    Task<Product> ProductAsync(string name) => H.DbAsync(db => db.Products.FirstAsync(p => p.Name == name));

    [Fact]
    public async Task Sale_withdraws_stock_takes_part_payment_and_the_rest_is_collected_later()
    {
        var client = await H.SignInAsync(TestHost.Reception);
        var product = await ProductAsync("Probiyotik pasta");
        // Stock on hand before the sale, read from Ledger.Quantities, which the indexer shows is
        // keyed by product id; the check after the sale compares against this value, not a seeded
        // figure.
        var before = (await H.DbAsync(Ledger.Quantities))[product.Id];

        // The body the desktop's quick-sale dialog sends.
        var sale = await client.PostAsJsonAsync("/api/v1/finance/invoices", new
        {
            customer = (string?)null, items = new[] { new { productId = product.Id, quantity = 2m } }, paidAmount = 100m, paymentMethod = "Nakit"
        });
        Assert.Equal(HttpStatusCode.Created, sale.StatusCode);
        var invoice = await sale.Content.ReadFromJsonAsync<JsonElement>();
        // With a sale price of 80, two units total 160, 100 is paid now and 60 stays as balance,
        // so the invoice is partly paid. The test needs a price above 50, because a payment over
        // the total is refused.
        Assert.Equal(2 * product.SalePrice, invoice.GetProperty("total").GetDecimal());
        Assert.Equal(2 * product.SalePrice - 100m, invoice.GetProperty("balance").GetDecimal());
        Assert.Equal("Kısmi ödendi", invoice.GetProperty("status").GetString());
        // No customer was sent, so the invoice falls back to the default customer name.
        Assert.Equal("Perakende müşteri", invoice.GetProperty("customerName").GetString());
        // Stock drops by exactly the sold quantity as soon as the invoice is created, before any
        // further payment.
        Assert.Equal(before - 2, (await H.DbAsync(Ledger.Quantities))[product.Id]);

        var id = invoice.GetProperty("id").GetGuid();
        // The outstanding balance, recomputed here so it can be paid off exactly.
        var rest = 2 * product.SalePrice - 100m;
        // One unit over the balance is refused with 400, and the invoice stays open for the exact
        // payment below.
        var pay = await client.PostAsJsonAsync("/api/v1/finance/payments", new { invoiceId = id, amount = rest + 1, method = "Kart", notes = "kalan" });
        Assert.Equal(HttpStatusCode.BadRequest, pay.StatusCode);
        pay = await client.PostAsJsonAsync("/api/v1/finance/payments", new { invoiceId = id, amount = rest, method = "Kart", notes = "kalan" });
        // Paying exactly the balance flips the status to fully paid.
        Assert.Equal("Ödendi", (await pay.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());

        var detail = await client.GetFromJsonAsync<JsonElement>($"/api/v1/finance/invoices/{id}");
        var payments = detail.GetProperty("payments").EnumerateArray().ToList();
        // Payments come back in the order they were made: the part payment taken with the sale
        // first, the later one second, with its note kept.
        Assert.Equal(new[] { 100m, rest }, payments.Select(p => p.GetProperty("amount").GetDecimal()));
        Assert.Equal("kalan", payments[1].GetProperty("note").GetString());
        // Each payment is booked into the register of its method.
        var cash = await H.DbAsync(db => db.CashEntries.Where(e => e.Kind == "Tahsilat" && e.Note!.Contains(detail.GetProperty("number").GetString()!))
            .Join(db.CashRegisters, e => e.RegisterId, r => r.Id, (e, r) => new { r.Kind, e.Amount }).ToListAsync());
        // Cash entries of kind Tahsilat whose note carries the invoice number are joined to their
        // registers. The cash payment lands in the register of kind Nakit and the card payment in
        // the POS register. The pairs are ordered by kind so the comparison does not depend on
        // insert order.
        Assert.Equal(new[] { ("Nakit", 100m), ("POS", rest) }, cash.Select(c => (c.Kind, c.Amount)).OrderBy(c => c.Kind));
    }

    [Fact]
    public async Task Sale_is_refused_without_stock_over_the_total_and_to_a_vet()
    {
        var client = await H.SignInAsync(TestHost.Reception);
        var product = await ProductAsync("Maropitant enjektabl");
        // Invoice count before the refused requests; it must be unchanged afterwards, which shows
        // that none of the failures left a partial invoice.
        var count = await H.DbAsync(db => db.Invoices.CountAsync());

        // A quantity far above what is on hand is refused with a detail naming the stock shortage.
        var tooMany = await client.PostAsJsonAsync("/api/v1/finance/invoices", new { items = new[] { new { productId = product.Id, quantity = 1000m } } });
        Assert.Equal(HttpStatusCode.BadRequest, tooMany.StatusCode);
        Assert.Contains("stok yetersiz", (await tooMany.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());
        // Paying one more than the total of a single unit is refused.
        var overPaid = await client.PostAsJsonAsync("/api/v1/finance/invoices", new { items = new[] { new { productId = product.Id, quantity = 1m } }, paidAmount = product.SalePrice + 1 });
        Assert.Equal(HttpStatusCode.BadRequest, overPaid.StatusCode);
        // An invoice with no lines is refused.
        var empty = await client.PostAsJsonAsync("/api/v1/finance/invoices", new { items = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal(count, await H.DbAsync(db => db.Invoices.CountAsync()));

        var vet = await H.SignInAsync(TestHost.Vet);
        // The vet role may not create invoices; the request is forbidden rather than invalid.
        var forbidden = await vet.PostAsJsonAsync("/api/v1/finance/invoices", new { items = new[] { new { productId = product.Id, quantity = 1m } } });
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
    }

    [Fact]
    public async Task Expense_is_recorded_and_leaves_the_cash_register()
    {
        var client = await H.SignInAsync(TestHost.Reception);
        // A zero amount is refused before anything is written.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/v1/finance/expenses", new { description = "Kira", amount = 0m })).StatusCode);

        var created = await client.PostAsJsonAsync("/api/v1/finance/expenses", new { description = "Temizlik", category = "Bakım", amount = 75.5m });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // The expense's cash entry is found by its RefId, which points back to the expense id. It
        // is booked as a negative amount of kind Gider, so the register total goes down.
        var entry = await H.DbAsync(db => db.CashEntries.FirstAsync(e => e.RefId == id));
        Assert.Equal(-75.5m, entry.Amount);
        Assert.Equal("Gider", entry.Kind);
    }

    [Fact]
    public async Task Debtor_is_reminded_once_a_day_through_the_trial_sender()
    {
        var client = await H.SignInAsync(TestHost.Reception);
        var selin = await OwnerAsync("Selin Kara");
        var debtors = await client.GetFromJsonAsync<JsonElement>("/api/v1/finance/debtors");
        var row = debtors.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("name").GetString() == "Selin Kara");
        // The debtors list marks the seeded owner as remindable before anything has been sent
        // today.
        Assert.True(row.GetProperty("remindable").GetBoolean());

        // The reminder goes through the trial sender, so it is recorded with status Deneme rather
        // than delivered, and its body opens with the owner's name.
        var remind = await client.PostAsJsonAsync($"/api/v1/finance/debtors/{selin}/remind", new { });
        var body = await remind.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Deneme", body.GetProperty("status").GetString());
        Assert.StartsWith("Sayın Selin Kara", body.GetProperty("body").GetString());

        // A second reminder on the same day is a conflict, and the debtors row then gives the
        // reason the owner is no longer remindable.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"/api/v1/finance/debtors/{selin}/remind", new { })).StatusCode);
        debtors = await client.GetFromJsonAsync<JsonElement>("/api/v1/finance/debtors");
        row = debtors.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("name").GetString() == "Selin Kara");
        Assert.Equal("Bugün hatırlatıldı", row.GetProperty("why").GetString());
    }

    [Fact]
    public async Task Debt_reminder_needs_consent_and_a_balance()
    {
        var client = await H.SignInAsync(TestHost.Reception);
        var yilmaz = await OwnerAsync("Yılmaz İşletmesi");
        // Turns off messaging consent on a seeded owner; the change persists for the rest of the
        // class because the database is shared.
        await H.DbAsync(async db => { (await db.Owners.FirstAsync(o => o.Id == yilmaz)).MessagingConsent = false; return await db.SaveChangesAsync(); });
        var refused = await client.PostAsJsonAsync($"/api/v1/finance/debtors/{yilmaz}/remind", new { });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // Without consent the reminder is refused, with a detail about messaging permission.
        Assert.Contains("ileti izni", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());

        // A fresh owner with consent but no invoices has no balance, so a reminder to them is
        // refused as well.
        var owner = await H.DbAsync(async db => { var o = new Owner { FullName = "Borçsuz Sahip", Phone = "0555 000 00 00", MessagingConsent = true }; db.Owners.Add(o); await db.SaveChangesAsync(); return o.Id; });
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/v1/finance/debtors/{owner}/remind", new { })).StatusCode);
    }

    [Fact]
    public async Task Statement_carries_the_opening_balance_and_runs_to_the_closing()
    {
        var today = Ledger.Today;
        // Builds noon of a day some days back on the Ledger.Today calendar and shifts it by
        // subtracting Seed.Istanbul, so each record lands on the intended day of that calendar.
        DateTime At(int daysAgo) => today.AddDays(-daysAgo).ToDateTime(new TimeOnly(12, 0)) - Infrastructure.Seed.Istanbul;
        var owner = await H.DbAsync(async db =>
        {
            var o = new Owner { FullName = "Ekstre Sahibi", Phone = "0555 111 22 33" };
            // Invoice E-1 of 100, issued ten days ago, and its payment of 40, made nine days ago,
            // both fall before the window. E-2 of 50, issued two days ago, falls inside it.
            var first = new Invoice { Number = "E-1", CustomerName = o.FullName, Owner = o, Total = 100m, IssuedAtUtc = At(10) };
            first.Payments.Add(new Payment { TenantId = H.TenantId, Amount = 40m, AtUtc = At(9) });
            db.Invoices.AddRange(first, new Invoice { Number = "E-2", CustomerName = o.FullName, Owner = o, Total = 50m, IssuedAtUtc = At(2) });
            await db.SaveChangesAsync();
            return o.Id;
        });
        var client = await H.SignInAsync(TestHost.Reception);

        // The window runs from five days ago to today.
        var s = await client.GetFromJsonAsync<JsonElement>($"/api/v1/owners/{owner}/statement?from={today.AddDays(-5):yyyy-MM-dd}&to={today:yyyy-MM-dd}");
        // The opening balance is what was owed before the window: 100 - 40 = 60.
        Assert.Equal(60m, s.GetProperty("opening").GetDecimal());
        var entry = Assert.Single(s.GetProperty("entries").EnumerateArray());
        // The single in-window entry is E-2, which runs the balance to 60 + 50 = 110; that is also
        // the closing total and the owner's current balance.
        Assert.Equal(110m, entry.GetProperty("balance").GetDecimal());
        Assert.Equal(110m, s.GetProperty("totals").GetProperty("closing").GetDecimal());
        Assert.Equal(110m, s.GetProperty("balance").GetDecimal());
        // Both invoices still have money owed (60 and 50), so both are listed as open regardless
        // of the window.
        Assert.Equal(2, s.GetProperty("open").GetArrayLength());

        // A range whose start is after its end is refused.
        var backwards = await client.GetAsync($"/api/v1/owners/{owner}/statement?from={today:yyyy-MM-dd}&to={today.AddDays(-5):yyyy-MM-dd}");
        Assert.Equal(HttpStatusCode.BadRequest, backwards.StatusCode);
    }
}
