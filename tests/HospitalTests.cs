/*
 * Follows a hospital stay end to end through the API, signing in as a vet for clinical work and as
 * an admin for alert settings, and checks stock and messages directly in the database. The long
 * test runs in order: admit, record notes, schedule a task that is already overdue, see it as an
 * alert, and send the SMS alert through the trial sender. It then marks the task done so its
 * product leaves stock, and discharges with an invoice that adds the daily fee to the products
 * used. Shorter tests check the status restored on discharge and the validation and permission
 * rules of the alert settings.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

namespace WELVOLIA.Tests;

/// <summary>Hospital: admit, ward, alerts, notes, tasks, discharge with invoice, and the SMS alert.</summary>
public class HospitalTests(JobHost fixture) : IClassFixture<JobHost>
{
    /// <summary>
    /// Shared by the class, so admissions made here stay in the database for later tests.
    /// </summary>
    readonly TestHost host = fixture.Host;

    [Fact]
    public async Task A_stay_runs_from_admission_to_discharge_with_an_invoice_and_an_sms_alert()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        var admin = await host.SignInAsync(TestHost.Admin);
        // Picks an animal that is not already in status Yatıyor, since a second admission of an
        // admitted animal is refused.
        var animal = await host.DbAsync(db => db.Animals.Where(a => a.Status != "Yatıyor").OrderBy(a => a.Name).Select(a => a.Id).FirstAsync());
        var (productId, price) = await host.DbAsync(async db =>
        {
            // Takes products whose stock movements sum above 5, so the two units used later are
            // available, and keeps only non-service products, since their stock is what gets
            // checked.
            var stocked = await db.StockMovements.GroupBy(m => m.ProductId).Where(g => g.Sum(m => m.Quantity) > 5).Select(g => g.Key).ToListAsync();
            var p = await db.Products.FirstAsync(p => stocked.Contains(p.Id) && !p.IsService);
            return (p.Id, p.SalePrice);
        });
        // On-hand stock is the sum of all movements for the product.
        Task<decimal> OnHand() => host.DbAsync(db => db.StockMovements.Where(m => m.ProductId == productId).SumAsync(m => m.Quantity));
        var before = await OnHand();

        var stay = await (await vet.PostAsJsonAsync($"/api/v1/animals/{animal}/hospitalizations", new { reason = "Kusma", cage = "K-T1", dailyFee = 100m })).Read();
        var id = stay.GetProperty("id").GetGuid();
        Assert.True(stay.GetProperty("active").GetBoolean());
        // While the stay is active, a second admission of the same animal is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await vet.PostAsJsonAsync($"/api/v1/animals/{animal}/hospitalizations", new { reason = "Kusma" })).StatusCode);

        await (await vet.PostAsJsonAsync($"/api/v1/hospitalizations/{id}/notes", new { temperatureC = 38.5m, pulsePerMin = 120, appetite = "İyi", note = "Su içiyor" })).Read();
        // A temperature of 50 is refused, and the error names body temperature.
        Assert.Contains("Vücut ısısı", await (await vet.PostAsJsonAsync($"/api/v1/hospitalizations/{id}/notes", new { temperatureC = 50m })).Error(HttpStatusCode.BadRequest));

        // The day and clock strings are built from UTC plus three hours minus thirty minutes, a
        // time that the alerts list then reports with state Gecikti.
        var late = DateTime.UtcNow.AddHours(3).AddMinutes(-30);
        var tasks = await (await vet.PostAsJsonAsync($"/api/v1/hospitalizations/{id}/tasks", new
        {
            title = "Serum", day = late.ToString("yyyy-MM-dd"), clock = late.ToString("HH:mm"), productId, quantity = 2m,
        })).Read();
        Assert.Equal(1, tasks.GetProperty("created").GetInt32());

        var alerts = await (await vet.GetAsync("/api/v1/hospital/alerts")).Read();
        // Exactly one alert belongs to this stay, and its id is the task id used later.
        var alert = Assert.Single(alerts.GetProperty("items").EnumerateArray(), a => a.GetProperty("stayId").GetGuid() == id);
        Assert.Equal("Gecikti", alert.GetProperty("state").GetString());

        // Enables alerts with one phone and a 15-minute delay; the provider reports that it is not
        // live, so sends are simulated.
        var settings = await (await admin.PutAsJsonAsync("/api/v1/hospital/alert-settings", new { enabled = true, phones = "0532 111 22 33", delayMinutes = 15 })).Read();
        Assert.True(settings.GetProperty("enabled").GetBoolean());
        Assert.False(settings.GetProperty("provider").GetProperty("live").GetBoolean());
        var sent = await (await vet.PostAsync("/api/v1/hospital/alerts/send", null)).Read();
        // The overdue task is alerted once and counted as simulated; the stored message mentions
        // the task title and has trial status.
        Assert.Equal(1, sent.GetProperty("tasks").GetInt32());
        Assert.Equal(1, sent.GetProperty("simulated").GetInt32());
        Assert.True(await host.DbAsync(db => db.Messages.AnyAsync(m => m.Kind == "Yatış uyarısı" && m.Body.Contains("Serum") && m.Status == "Deneme")));
        // A second send finds nothing new, so each task is alerted only once.
        Assert.Equal(0, (await (await vet.PostAsync("/api/v1/hospital/alerts/send", null)).Read()).GetProperty("tasks").GetInt32());

        var taskId = alert.GetProperty("id").GetGuid();
        // Completing the task with skipStock false deducts its 2 units, so on-hand stock falls by
        // exactly 2; completing it again is a conflict.
        Assert.True((await (await vet.PostAsJsonAsync($"/api/v1/hospital-tasks/{taskId}/done", new { note = (string?)null, skipStock = false })).Read()).GetProperty("stockDeducted").GetBoolean());
        Assert.Equal(before - 2, await OnHand());
        Assert.Equal(HttpStatusCode.Conflict, (await vet.PostAsJsonAsync($"/api/v1/hospital-tasks/{taskId}/done", new { })).StatusCode);

        var ward = await (await vet.GetAsync("/api/v1/hospital")).Read();
        Assert.Contains(ward.GetProperty("active").EnumerateArray(), s => s.GetProperty("id").GetGuid() == id);
        var detail = await (await vet.GetAsync($"/api/v1/hospitalizations/{id}")).Read();
        // The stay detail lists the used product with the task's quantity.
        Assert.Equal(2m, detail.GetProperty("usedProducts")[0].GetProperty("quantity").GetDecimal());

        var done = await (await vet.PostAsJsonAsync($"/api/v1/hospitalizations/{id}/discharge", new { note = "İyi", createInvoice = true })).Read();
        // The invoice adds one daily fee of 100 to the two units used; for example, a price of 30
        // gives 160. A second discharge is a conflict.
        Assert.Equal(100m + 2 * price, done.GetProperty("total").GetDecimal());
        Assert.False(string.IsNullOrEmpty(done.GetProperty("invoiceNumber").GetString()));
        Assert.Equal(HttpStatusCode.Conflict, (await vet.PostAsJsonAsync($"/api/v1/hospitalizations/{id}/discharge", new { })).StatusCode);
    }

    [Fact]
    public async Task Discharge_gives_back_the_status_the_animal_had_before_admission()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        // Starts from an animal in status Tedavide. After admission and discharge that same status
        // is back, so the status from before the stay is kept through it.
        var animal = await host.DbAsync(db => db.Animals.Where(a => a.Status == "Tedavide").Select(a => a.Id).FirstAsync());
        var id = (await (await vet.PostAsJsonAsync($"/api/v1/animals/{animal}/hospitalizations", new { reason = "Gözlem" })).Read()).GetProperty("id").GetGuid();
        await (await vet.PostAsJsonAsync($"/api/v1/hospitalizations/{id}/discharge", new { })).Read();
        Assert.Equal("Tedavide", await host.DbAsync(db => db.Animals.Where(a => a.Id == animal).Select(a => a.Status).FirstAsync()));
    }

    [Fact]
    public async Task Alert_settings_refuse_bad_phones_and_need_settings_permission()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        // Reading alert settings needs settings permission, which the vet lacks.
        Assert.Equal(HttpStatusCode.Forbidden, (await vet.GetAsync("/api/v1/hospital/alert-settings")).StatusCode);
        var admin = await host.SignInAsync(TestHost.Admin);
        // A two-digit phone is refused as not a valid mobile number, and a delay of 7 minutes is
        // refused, while 15 was accepted in the stay test.
        Assert.Contains("geçerli bir cep telefonu değil", await (await admin.PutAsJsonAsync("/api/v1/hospital/alert-settings", new { phones = "12" })).Error(HttpStatusCode.BadRequest));
        Assert.Contains("Geçersiz gecikme", await (await admin.PutAsJsonAsync("/api/v1/hospital/alert-settings", new { delayMinutes = 7 })).Error(HttpStatusCode.BadRequest));
    }
}
