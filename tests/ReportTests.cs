using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Api.Endpoints;

namespace WELVOLIA.Tests;

/// <summary>Dashboard, period reports, the detailed report and its workbook, and the data export.</summary>
public class ReportTests(JobHost fx) : IClassFixture<JobHost>
{
    TestHost H => fx.Host;
    static string Today => Ledger.Today.ToString("yyyy-MM-dd");

    // The demo clinic's sales today: 5950 + 1370 unpaid, 480 + 650 + 2400 paid; one 840 expense.
    const decimal Invoiced = 10850m, Collected = 3530m;

    [Fact]
    public async Task Dashboard_shows_todays_appointments_and_takings()
    {
        var client = await H.SignInAsync(TestHost.Vet);
        var d = await client.GetFromJsonAsync<JsonElement>("/api/v1/dashboard");
        Assert.Equal(24, d.GetProperty("appointments").GetProperty("total").GetInt32());
        Assert.Equal(Invoiced, d.GetProperty("todayInvoiced").GetDecimal());
        Assert.Equal(Collected, d.GetProperty("todayCollected").GetDecimal());
        Assert.True(d.GetProperty("week").EnumerateArray().Last().GetProperty("today").GetBoolean());
    }

    [Fact]
    public async Task Summary_adds_up_the_period_and_needs_report_rights()
    {
        var client = await H.SignInAsync(TestHost.Admin);
        var s = await client.GetFromJsonAsync<JsonElement>("/api/v1/reports/summary?period=today");
        Assert.Equal(Invoiced, s.GetProperty("revenue").GetDecimal());
        Assert.Equal(Invoiced - Collected, s.GetProperty("due").GetDecimal());
        Assert.Equal(840m, s.GetProperty("expenses").GetDecimal());
        Assert.Equal(5, s.GetProperty("invoiceCount").GetInt32());
        var year = await client.GetFromJsonAsync<JsonElement>("/api/v1/reports/summary?period=year");
        Assert.Equal(year.GetProperty("revenue").GetDecimal(), year.GetProperty("buckets").EnumerateArray().Sum(b => b.GetProperty("amount").GetDecimal()));

        var reception = await H.SignInAsync(TestHost.Reception);
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.GetAsync("/api/v1/reports/summary?period=week")).StatusCode);
    }

    [Fact]
    public async Task Detail_report_and_its_workbook_cover_the_range()
    {
        var client = await H.SignInAsync(TestHost.Vet);
        var d = await client.GetFromJsonAsync<JsonElement>($"/api/v1/reports/detail?from={Today}&to={Today}");
        Assert.Equal(Invoiced, d.GetProperty("revenue").GetProperty("value").GetDecimal());
        Assert.Equal(840m, d.GetProperty("expenses").GetDecimal());
        Assert.Equal(12, d.GetProperty("trend").GetArrayLength());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/v1/reports/detail?from={Today}&to={Ledger.Today.AddDays(-1):yyyy-MM-dd}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/v1/reports/detail?to={Ledger.Today.AddDays(5):yyyy-MM-dd}")).StatusCode);

        var file = await client.GetAsync($"/api/v1/reports/detail.xlsx?from={Today}&to={Today}");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", file.Content.Headers.ContentType?.MediaType);
        using var book = new XLWorkbook(new MemoryStream(await file.Content.ReadAsByteArrayAsync()));
        var summary = book.Worksheet("Özet");
        Assert.Equal("Ciro", summary.Cell(3, 1).GetString());
        Assert.Equal(Invoiced, summary.Cell(3, 2).GetValue<decimal>());
        Assert.Equal(7, book.Worksheets.Count);
    }

    [Fact]
    public async Task Export_writes_the_chosen_sheets_and_is_logged()
    {
        var admin = await H.SignInAsync(TestHost.Admin);
        var catalogue = await admin.GetFromJsonAsync<JsonElement>("/api/v1/export");
        Assert.Equal(11, catalogue.GetProperty("sheets").GetArrayLength());

        var file = await admin.GetAsync($"/api/v1/export/xlsx?sheets=invoices,owners&from={Today}&to={Today}");
        Assert.Equal(HttpStatusCode.OK, file.StatusCode);
        using var book = new XLWorkbook(new MemoryStream(await file.Content.ReadAsByteArrayAsync()));
        Assert.Equal(new[] { "Sahipler", "Satışlar" }, book.Worksheets.Select(w => w.Name));
        Assert.Equal(5, book.Worksheet("Satışlar").RangeUsed()!.RowCount() - 1);
        Assert.True(await H.DbAsync(db => db.Audit.AnyAsync(a => a.Action == "Dışa aktarma" && a.Summary.StartsWith("Sahipler"))));

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/v1/export/xlsx?sheets=owners,sifreler")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await H.SignInAsync(TestHost.Vet)).GetAsync("/api/v1/export/xlsx?sheets=owners")).StatusCode);
    }
}
