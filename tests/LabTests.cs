/*
 * Exercises lab results arriving three ways: entered by hand by a vet, pushed by a device that
 * authenticates with a connector key, and imported from a CSV file into the inbox. Hand entries
 * are flagged against their reference ranges and can be deleted. Device and CSV results land in
 * the inbox, where repeats of the same sample number are detected and each item is either assigned
 * to an animal or rejected with a reason. Connector keys are created and revoked by an admin, and
 * a revoked key stops ingest at once.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace WELVOLIA.Tests;

/// <summary>Lab: panels, results by hand, connector keys, keyed ingest, CSV import and the inbox.</summary>
public class LabTests(JobHost fixture) : IClassFixture<JobHost>
{
    readonly TestHost host = fixture.Host;

    /// <summary>
    /// Picks the animal with the given name, or with no name the first animal alphabetically, so
    /// repeated calls return the same one.
    /// </summary>
    Task<Guid> AnimalAsync(string? named = null) => host.DbAsync(db => db.Animals
        .Where(a => named == null || a.Name == named).OrderBy(a => a.Name).Select(a => a.Id).FirstAsync());

    [Fact]
    public async Task Result_by_hand_is_listed_with_flags_and_deleted()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        // Panels are filtered by species; the cat list must include Biyokimya.
        var panels = await (await vet.GetAsync("/api/v1/lab/panels?species=Kedi")).Read();
        Assert.Contains(panels.GetProperty("panels").EnumerateArray(), p => p.GetProperty("name").GetString() == "Biyokimya");

        var animal = await AnimalAsync();
        var created = await (await vet.PostAsJsonAsync($"/api/v1/animals/{animal}/lab-results", new
        {
            panel = "Biyokimya", takenOn = (string?)null, notes = "", values = new object[]
            {
                new { name = "ALT", unit = "U/L", value = 150m, text = (string?)null, refLow = 10m, refHigh = 100m },
                new { name = "Glukoz", unit = "mg/dL", value = 100m, text = (string?)null, refLow = 70m, refHigh = 150m },
            },
        })).Read();
        // ALT at 150 is above its upper limit of 100 and is flagged Yüksek, while Glukoz at 100
        // sits inside 70–150, so exactly one value is abnormal.
        Assert.Equal(1, created.GetProperty("abnormalCount").GetInt32());
        Assert.Equal("Yüksek", created.GetProperty("values")[0].GetProperty("flag").GetString());

        var id = created.GetProperty("id").GetGuid();
        // Deleting returns 204, and the result no longer appears in the animal's list.
        Assert.Equal(HttpStatusCode.NoContent, (await vet.DeleteAsync($"/api/v1/lab-results/{id}")).StatusCode);
        var list = await (await vet.GetAsync($"/api/v1/animals/{animal}/lab-results")).Read();
        Assert.DoesNotContain(list.EnumerateArray(), r => r.GetProperty("id").GetGuid() == id);
    }

    [Fact]
    public async Task Result_validation_and_permission()
    {
        var animal = await AnimalAsync();
        var reception = await host.SignInAsync(TestHost.Reception);
        var body = new { panel = "Hemogram", values = new[] { new { name = "WBC", unit = "", value = 8m } } };
        // Reception may not record lab results.
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.PostAsJsonAsync($"/api/v1/animals/{animal}/lab-results", body)).StatusCode);

        var vet = await host.SignInAsync(TestHost.Vet);
        var empty = await vet.PostAsJsonAsync($"/api/v1/animals/{animal}/lab-results", new { panel = "Hemogram", values = Array.Empty<object>() });
        // At least one value is required.
        Assert.Contains("En az bir değer girin.", await empty.Error(HttpStatusCode.BadRequest));
        // A sample date three days ahead is refused as being in the future.
        var future = await vet.PostAsJsonAsync($"/api/v1/animals/{animal}/lab-results", 
            new { panel = "Hemogram", takenOn = DateTime.UtcNow.AddDays(3).ToString("yyyy-MM-dd"), body.values });
        Assert.Contains("Numune tarihi gelecekte olamaz.", await future.Error(HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task Connector_key_ingests_and_the_inbox_assigns_and_rejects()
    {
        var admin = await host.SignInAsync(TestHost.Admin);
        // The key is returned when the connector is created; the test keeps it to authenticate the
        // device.
        var made = await (await admin.PostAsJsonAsync("/api/v1/lab/connectors", new { name = "Cihaz A" })).Read();
        var key = made.GetProperty("key").GetString()!;
        Assert.Contains((await (await admin.GetAsync("/api/v1/lab/connectors")).Read()).EnumerateArray(), c => c.GetProperty("name").GetString() == "Cihaz A");

        // A client with no sign-in; the device authenticates only through the X-Lab-Key header.
        var device = host.Client();
        var payload = new { externalId = "N-1", patientName = "Bilinmeyen Hasta", panel = "Hemogram", values = new[] { new { name = "WBC", unit = "", value = 8m } } };
        // Without the header, ingest is unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await device.PostAsJsonAsync("/api/v1/ingest/lab", payload)).StatusCode);
        device.DefaultRequestHeaders.Add("X-Lab-Key", key);
        var first = await (await device.PostAsJsonAsync("/api/v1/ingest/lab", payload)).Read();
        // A new sample lands in the inbox as Bekliyor.
        Assert.Equal("Bekliyor", first.GetProperty("durum").GetString());
        // Sending the same externalId again is reported as a repeat (tekrar) instead of adding
        // another item, which the pending count of 2 below confirms.
        Assert.True((await (await device.PostAsJsonAsync("/api/v1/ingest/lab", payload)).Read()).GetProperty("tekrar").GetBoolean());
        var second = await (await device.PostAsJsonAsync("/api/v1/ingest/lab", 
            new { externalId = "N-2", patientName = "Başka Hasta", panel = "Hemogram", payload.values })).Read();

        var vet = await host.SignInAsync(TestHost.Vet);
        var inbox = await (await vet.GetAsync("/api/v1/lab/inbox?status=Bekliyor")).Read();
        Assert.Equal(2, inbox.GetProperty("counts").GetProperty("pending").GetInt32());
        // The last item listed is the first one ingested, so the inbox lists the newest items
        // first.
        Assert.Equal("Bilinmeyen Hasta", inbox.GetProperty("items").EnumerateArray().Last().GetProperty("patientName").GetString());

        var animal = await AnimalAsync();
        // Assigning attaches the result to the animal, whose name comes back. A second assign of
        // the same item is a conflict, and the created result's notes carry the sample number N-1.
        var assigned = await (await vet.PostAsJsonAsync($"/api/v1/lab/inbox/{first.GetProperty("id")}/assign", new { animalId = animal })).Read();
        Assert.False(string.IsNullOrEmpty(assigned.GetProperty("animal").GetString()));
        Assert.Equal(HttpStatusCode.Conflict, (await vet.PostAsJsonAsync($"/api/v1/lab/inbox/{first.GetProperty("id")}/assign", new { animalId = animal })).StatusCode);
        Assert.True(await host.DbAsync(db => db.LabResults.AnyAsync(r => r.AnimalId == animal && r.Notes!.Contains("N-1"))));

        // A blank reason is refused; a real reason rejects the item and is shown as its matchNote
        // in the rejected list.
        var noReason = await vet.PostAsJsonAsync($"/api/v1/lab/inbox/{second.GetProperty("id")}/reject", new { reason = " " });
        Assert.Contains("neden reddedildiğini", await noReason.Error(HttpStatusCode.BadRequest));
        Assert.Equal(HttpStatusCode.NoContent, (await vet.PostAsJsonAsync($"/api/v1/lab/inbox/{second.GetProperty("id")}/reject", new { reason = "Yinelenen" })).StatusCode);
        var rejected = await (await vet.GetAsync("/api/v1/lab/inbox?status=Reddedildi")).Read();
        Assert.Equal("Yinelenen", rejected.GetProperty("items")[0].GetProperty("matchNote").GetString());

        // Deleting the connector revokes its key, so the same device request is unauthorized
        // again.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/v1/lab/connectors/{made.GetProperty("id")}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await device.PostAsJsonAsync("/api/v1/ingest/lab", payload)).StatusCode);
    }

    [Fact]
    public async Task Csv_import_files_by_chip_and_the_template_downloads()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        var template = await vet.GetByteArrayAsync("/api/v1/lab/inbox/template.csv");
        // The template may start with a UTF-8 byte order mark, which is trimmed before the header
        // is checked.
        Assert.StartsWith("Numune No;Hasta;Çip", Encoding.UTF8.GetString(template).TrimStart('\uFEFF'));

        // An animal with a chip number of at least four characters, so the CSV rows can be matched
        // by chip.
        var (chip, name) = await host.DbAsync(db => db.Animals.Where(a => a.IdentifierNo != null && a.IdentifierNo.Length >= 4)
            .Select(a => new ValueTuple<string, string>(a.IdentifierNo!, a.Name)).FirstAsync());
        // The two CSV-1 rows are one sample with two tests and are filed to the chipped animal;
        // the CSV-2 row names neither patient nor chip and is the single error.
        var csv = "Numune No;Hasta;Çip;Test;Sonuç;Birim;Alt;Üst\r\n" +
                  $"CSV-1;{name};{chip};Kreatinin;2,9;mg/dL;0,8;2,4\r\n" +
                  $"CSV-1;{name};{chip};Üre (BUN);48;mg/dL;15;35\r\n" +
                  "CSV-2;;;Kreatinin;1;mg/dL;;\r\n";
        var result = await (await vet.PostAsJsonAsync("/api/v1/lab/inbox/import", new { fileName = "sonuc.csv", content = csv })).Read();
        Assert.Equal(1, result.GetProperty("created").GetInt32());
        Assert.Equal(1, result.GetProperty("filed").GetInt32());
        Assert.Equal(1, result.GetProperty("errorCount").GetInt32());

        // Importing the same file again counts the sample as a duplicate.
        var again = await (await vet.PostAsJsonAsync("/api/v1/lab/inbox/import", new { fileName = "sonuc.csv", content = csv })).Read();
        Assert.Equal(1, again.GetProperty("duplicates").GetInt32());
        // A file without the expected columns is refused, with an error that names the Test
        // column.
        var noColumns = await vet.PostAsJsonAsync("/api/v1/lab/inbox/import", new { content = "a;b\r\n1;2" });
        Assert.Contains("Test", await noColumns.Error(HttpStatusCode.BadRequest));
    }
}
