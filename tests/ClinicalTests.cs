/*
 * Drives examinations, vaccinations, the due list, vaccine protocols and the vaccine-plan wizard
 * through the HTTP API. Each test creates its own patient with NewPatientAsync, so data shared
 * through the class fixture does not collide. An examination moves from open, to saved with a
 * version number, to completed with an invoice, and after that it is closed to changes.
 * Vaccination records and plans feed the due list and the wizard. Every expected date is built
 * from Today, taken at UTC+3.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace WELVOLIA.Tests;

/// <summary>Examinations (open, read, save, complete with invoice), vaccinations and due list, vaccine protocols, the vaccine-plan wizard.</summary>
public class ClinicalTests(JobHost fx) : IClassFixture<JobHost>
{
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3));

    /// <summary>
    /// Posts an animal together with a new owner and returns the animal's id. The species defaults
    /// to Kedi, the birth date is left empty unless given, and the weight starts at 4 kg.
    /// GetProperty throws if the response has no id, so a failed create stops the test here.
    /// </summary>
    private static async Task<string> NewPatientAsync(HttpClient c, string name, string species = "Kedi", DateOnly? birth = null)
    {
        var r = await c.PostAsJsonAsync("/api/v1/animals", new
        {
            newOwner = new { fullName = name + " Sahibi", phone = "0555 900 00 00" },
            name, species, sex = "Erkek", neutered = false, birthDate = birth, weightKg = 4m,
        });
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    [Fact]
    public async Task Examination_is_opened_saved_and_completed_with_an_invoice()
    {
        var c = await fx.Host.SignInAsync(TestHost.Vet);
        var animal = await NewPatientAsync(c, "Paşa");
        // A null appointment opens a walk-in examination and answers Created.
        var start = await c.PostAsJsonAsync($"/api/v1/animals/{animal}/examinations", new { appointmentId = (string?)null });
        Assert.Equal(HttpStatusCode.Created, start.StatusCode);
        var exam = await start.Content.ReadFromJsonAsync<JsonElement>();
        var id = exam.GetProperty("id").GetString();
        // A new examination starts with a single default "Muayene" service.
        Assert.Equal("Muayene", Assert.Single(exam.GetProperty("services").EnumerateArray()).GetProperty("name").GetString());
        // Starting again hands back the open one.
        var again = await (await c.PostAsJsonAsync($"/api/v1/animals/{animal}/examinations", new { })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(id, again.GetProperty("id").GetString());
        // The open examination is also listed under the open examinations.
        Assert.Contains((await c.GetFromJsonAsync<JsonElement>("/api/v1/examinations/open")).EnumerateArray(), e => e.GetProperty("id").GetString() == id);

        // The save sends the version from the opening read; the next test shows that a stale
        // version is refused.
        var save = await c.PutAsJsonAsync($"/api/v1/examinations/{id}", new
        {
            complaint = "Kusma", symptoms = new[] { "Kusma", "İştahsızlık" }, temperatureC = 39.5m, weightKg = 4.4m,
            diagnoses = new[] { "Gastrit" }, findings = new[] { new { system = "Göz", normal = true }, new { system = "Sindirim sistemi", normal = false } },
            prescription = new[] { new { name = "Maropitant", dose = "1 mg/kg", duration = "3 gün" } },
            services = new[] { new { name = "Muayene", price = 650m }, new { name = "Enjeksiyon uygulaması", price = 120m } },
            version = exam.GetProperty("version").GetInt64(),
        });
        Assert.Equal(HttpStatusCode.OK, save.StatusCode);
        var read = await c.GetFromJsonAsync<JsonElement>($"/api/v1/examinations/{id}");
        // A finding saved with normal = false reads back with the status "anormal".
        Assert.Equal("anormal", read.GetProperty("findings").EnumerateArray().Single(f => f.GetProperty("system").GetString() == "Sindirim sistemi").GetProperty("status").GetString());
        Assert.Equal(2, read.GetProperty("services").GetArrayLength());

        var done = await (await c.PostAsync($"/api/v1/examinations/{id}/complete", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The invoice total is the sum of the saved services: 650 + 120 = 770.
        Assert.Equal(770m, done.GetProperty("invoiceTotal").GetDecimal());
        // The invoice is loaded straight from the database, and it has one line per service.
        var invoice = await fx.Host.DbAsync(db => db.Invoices.Include(i => i.Lines).SingleAsync(i => i.Id == done.GetProperty("invoiceId").GetGuid()));
        Assert.Equal(2, invoice.Lines.Count);
        var file = await c.GetFromJsonAsync<JsonElement>($"/api/v1/animals/{animal}");
        // Completing the examination sets the animal's status to "Tedavide" and copies the
        // examined weight, 4.4, over the starting 4.
        Assert.Equal("Tedavide", file.GetProperty("status").GetString());
        Assert.Equal(4.4m, file.GetProperty("weightKg").GetDecimal());
        // A completed examination cannot be completed again or edited: both answer Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await c.PostAsync($"/api/v1/examinations/{id}/complete", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await c.PutAsJsonAsync($"/api/v1/examinations/{id}", new { complaint = "x" })).StatusCode);
    }

    [Fact]
    public async Task Examination_rules_permission_values_and_version()
    {
        var c = await fx.Host.SignInAsync(TestHost.Vet);
        var animal = await NewPatientAsync(c, "Kuzu");
        var reception = await fx.Host.SignInAsync(TestHost.Reception);
        // Reception may not open examinations.
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.PostAsJsonAsync($"/api/v1/animals/{animal}/examinations", new { })).StatusCode);

        var exam = await (await c.PostAsJsonAsync($"/api/v1/animals/{animal}/examinations", new { })).Content.ReadFromJsonAsync<JsonElement>();
        var id = exam.GetProperty("id").GetString();
        var version = exam.GetProperty("version").GetInt64();
        // A freshly opened examination with nothing saved cannot be completed.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsync($"/api/v1/examinations/{id}/complete", null)).StatusCode);
        // A temperature of 50 °C is out of range and is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PutAsJsonAsync($"/api/v1/examinations/{id}", new { temperatureC = 50m })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync($"/api/v1/examinations/{id}", new { complaint = "Topallık", version })).StatusCode);
        // The save above moved the version on, so reusing the same version is a Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await c.PutAsJsonAsync($"/api/v1/examinations/{id}", new { complaint = "Eski", version })).StatusCode);
    }

    [Fact]
    public async Task Vaccination_is_recorded_planned_from_the_protocol_and_listed_as_due()
    {
        var c = await fx.Host.SignInAsync(TestHost.Vet);
        var animal = await NewPatientAsync(c, "Tekir");
        // The rabies dose is dated 300 days back.
        var applied = Today.AddDays(-300);
        var rec = await (await c.PostAsJsonAsync($"/api/v1/animals/{animal}/vaccinations", new { vaccineName = "Kuduz", appliedOn = applied, lotNo = "K-1" })).Content.ReadFromJsonAsync<JsonElement>();
        // The next due date is the applied date plus 365 days.
        Assert.Equal(applied.AddDays(365).ToString("yyyy-MM-dd"), rec.GetProperty("nextDueOn").GetString());
        // An applied date in the future is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync($"/api/v1/animals/{animal}/vaccinations", new { vaccineName = "Kuduz", appliedOn = Today.AddDays(1) })).StatusCode);

        // A planned dose two days in the past is already overdue.
        var plan = await c.PostAsJsonAsync($"/api/v1/animals/{animal}/vaccinations/plan", new { vaccineName = "Karma aşı", dueOn = Today.AddDays(-2) });
        Assert.Equal(HttpStatusCode.Created, plan.StatusCode);

        // The due list is asked for 90 days ahead and filtered to this patient.
        var due = (await c.GetFromJsonAsync<JsonElement>("/api/v1/vaccinations/due?days=90")).EnumerateArray()
            .Where(v => v.GetProperty("animal").GetProperty("id").GetString() == animal).ToList();
        Assert.Equal(2, due.Count);
        Assert.Equal(-2, due.Single(v => v.GetProperty("vaccineName").GetString() == "Karma aşı").GetProperty("daysUntil").GetInt32());
        // Kuduz is due at −300 + 365 = 65 days from today, inside the 90-day window.
        Assert.Equal(65, due.Single(v => v.GetProperty("vaccineName").GetString() == "Kuduz").GetProperty("daysUntil").GetInt32());

        // Applying the planned dose fills the pending record instead of adding another.
        await c.PostAsJsonAsync($"/api/v1/animals/{animal}/vaccinations", new { vaccineName = "Karma aşı" });
        var file = await c.GetFromJsonAsync<JsonElement>($"/api/v1/animals/{animal}");
        Assert.Equal(2, file.GetProperty("vaccinations").EnumerateArray().Count(v => v.GetProperty("name").GetString() == "Karma aşı"));
    }

    [Fact]
    public async Task Vaccine_protocols_are_kept_by_settings_managers()
    {
        var vet = await fx.Host.SignInAsync(TestHost.Vet);
        // A vet cannot add protocols.
        Assert.Equal(HttpStatusCode.Forbidden, (await vet.PostAsJsonAsync("/api/v1/vaccine-protocols", new { species = "Kuş", vaccineName = "Polyoma" })).StatusCode);

        var c = await fx.Host.SignInAsync(TestHost.Admin);
        var add = await c.PostAsJsonAsync("/api/v1/vaccine-protocols", new { species = "Kuş", vaccineName = "Polyoma", repeatDays = 365, doses = 2, doseIntervalDays = 14 });
        Assert.Equal(HttpStatusCode.Created, add.StatusCode);
        var id = (await add.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // A second protocol with the same species and vaccine is a Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await c.PostAsJsonAsync("/api/v1/vaccine-protocols", new { species = "Kuş", vaccineName = "Polyoma" })).StatusCode);
        // Nine doses is out of range and is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/v1/vaccine-protocols", new { species = "Kuş", vaccineName = "X", doses = 9 })).StatusCode);

        var edit = await (await c.PatchAsJsonAsync($"/api/v1/vaccine-protocols/{id}", new { species = "Kuş", vaccineName = "Polyoma", repeatDays = 180, doses = 1 })).Content.ReadFromJsonAsync<JsonElement>();
        // With repeatDays 180 and doses 1, the summary reads "tek doz · 6 ayda bir tekrar".
        Assert.Equal("tek doz · 6 ayda bir tekrar", edit.GetProperty("summary").GetString());
        var list = await c.GetFromJsonAsync<JsonElement>("/api/v1/vaccine-protocols");
        Assert.Contains(list.GetProperty("data").EnumerateArray(), p => p.GetProperty("id").GetString() == id);

        // After the delete the protocol is gone from the list.
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/v1/vaccine-protocols/{id}")).StatusCode);
        list = await c.GetFromJsonAsync<JsonElement>("/api/v1/vaccine-protocols");
        Assert.DoesNotContain(list.GetProperty("data").EnumerateArray(), p => p.GetProperty("id").GetString() == id);
    }

    [Fact]
    public async Task Vaccine_plan_wizard_proposes_doses_and_plans_them_once()
    {
        var c = await fx.Host.SignInAsync(TestHost.Vet);
        // A Köpek born 14 days ago.
        var animal = await NewPatientAsync(c, "Yavru", "Köpek", Today.AddDays(-14));
        var wiz = await c.GetFromJsonAsync<JsonElement>($"/api/v1/animals/{animal}/vaccine-plan");
        var karma = wiz.GetProperty("plan").EnumerateArray().Single(g => g.GetProperty("protocol").GetProperty("vaccineName").GetString() == "Karma aşı");
        // Köpek karma: 3 doses 21 days apart from 8 weeks of age.
        var dates = karma.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("dueOn").GetString()).ToList();
        // Eight weeks is 56 days, so the first dose falls 56 − 14 = 42 days from today, then 42 +
        // 21 = 63 and 63 + 21 = 84.
        Assert.Equal(new[] { 42, 63, 84 }.Select(d => Today.AddDays(d).ToString("yyyy-MM-dd")), dates);

        // All proposed doses, across every protocol, are flattened into one request.
        var items = wiz.GetProperty("plan").EnumerateArray().SelectMany(g => g.GetProperty("items").EnumerateArray())
            .Select(i => new { vaccineName = i.GetProperty("vaccineName").GetString(), dueOn = i.GetProperty("dueOn").GetString() }).ToArray();
        var first = await (await c.PostAsJsonAsync($"/api/v1/animals/{animal}/vaccine-plan", new { items })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(items.Length, first.GetProperty("added").GetInt32());
        var second = await (await c.PostAsJsonAsync($"/api/v1/animals/{animal}/vaccine-plan", new { items })).Content.ReadFromJsonAsync<JsonElement>();
        // Posting the same items again adds none and counts every one as skipped.
        Assert.Equal(0, second.GetProperty("added").GetInt32());
        Assert.Equal(items.Length, second.GetProperty("skipped").GetInt32());

        // Once everything is planned, the wizard proposes nothing.
        Assert.Equal(0, (await c.GetFromJsonAsync<JsonElement>($"/api/v1/animals/{animal}/vaccine-plan")).GetProperty("total").GetInt32());
        // A due date four years ahead is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync($"/api/v1/animals/{animal}/vaccine-plan", new { items = new[] { new { vaccineName = "Kuduz", dueOn = Today.AddYears(4) } } })).StatusCode);
    }
}
