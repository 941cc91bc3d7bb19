/*
 * Covers farms and their herds, batch treatments, herd import from a file and the TarBIL task
 * queue over HTTP. NewFarmAsync creates a farm and returns its id, File wraps text as a multipart
 * upload, and Farm picks one farm out of a list. Responses are parsed with Read, and Error takes
 * the expected status and yields message text that the tests match with Contains. Each test makes
 * its own farm because the fixture is shared.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace WELVOLIA.Tests;

/// <summary>Farms and herds, batch treatments, herd import, and the TarBIL queue.</summary>
public class FarmTests(JobHost fixture) : IClassFixture<JobHost>
{
    readonly TestHost host = fixture.Host;

    /// <summary>
    /// Single throws unless exactly one farm has the given id.
    /// </summary>
    static JsonElement Farm(JsonElement farms, Guid id) => farms.EnumerateArray().Single(f => f.GetProperty("id").GetGuid() == id);

    /// <summary>
    /// Sends the text as UTF-8 in a form field named "file", under the given file name.
    /// </summary>
    internal static MultipartFormDataContent File(string name, string text)
    {
        var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", name);
        return form;
    }

    /// <summary>
    /// The farmNo "Köy" sent here is read back later as "place".
    /// </summary>
    async Task<Guid> NewFarmAsync(HttpClient client, string name, string campaign) =>
        (await (await client.PostAsJsonAsync("/api/v1/farms", new { name, farmNo = "Köy", managerName = "Ali Veli", phone = "0532 000 00 00", campaign, holdingNo = "tr123" })).Read())
        .GetProperty("id").GetGuid();

    [Fact]
    public async Task Farm_and_herd_are_kept_and_a_batch_treatment_queues_a_tarbil_task()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        var farm = await NewFarmAsync(vet, "Test Çiftliği", "Şap aşısı");
        Assert.Equal(HttpStatusCode.Conflict, (await vet.PostAsJsonAsync("/api/v1/farms", new { name = "Test Çiftliği" })).StatusCode);

        var cow = (await (await vet.PostAsJsonAsync($"/api/v1/farms/{farm}/animals", new { earTag = "TR01", name = "Sarıkız", breed = "Holstein", group = "Sağmal", birthDate = "2021-04-10" })).Read()).GetProperty("id").GetGuid();
        await (await vet.PostAsJsonAsync($"/api/v1/farms/{farm}/animals", new { earTag = "TR02", breed = "Simental", group = "Gebe" })).Read();
        // Ear tags are unique regardless of letter case, so "tr01" clashes with TR01.
        Assert.Equal(HttpStatusCode.Conflict, (await vet.PostAsJsonAsync($"/api/v1/farms/{farm}/animals", new { earTag = "tr01", group = "Sağmal" })).StatusCode);
        // A group outside the allowed set is refused with "Geçersiz grup".
        Assert.Contains("Geçersiz grup", await (await vet.PostAsJsonAsync($"/api/v1/farms/{farm}/animals", new { earTag = "TR09", group = "Koyun" })).Error(HttpStatusCode.BadRequest));

        // The current version is read straight from the database to send with the PATCH.
        var version = await host.DbAsync(db => db.FarmAnimals.Where(a => a.Id == cow).Select(a => a.Version).FirstAsync());
        // Sets a calving date two months ahead, which later shows up under births.
        var calving = DateTime.UtcNow.AddMonths(2).ToString("yyyy-MM-dd");
        Assert.Equal(HttpStatusCode.NoContent, (await vet.PatchAsJsonAsync($"/api/v1/farm-animals/{cow}", new
        {
            earTag = "TR01", name = "Sarıkız", breed = "Holstein", group = "Sağmal", birthDate = "2021-04-10", health = "Tedavide", dailyMilkLt = 28.5m, calvingOn = calving, version,
        })).StatusCode);
        var listed = Farm(await (await vet.GetAsync("/api/v1/farms")).Read(), farm);
        // Two animals in total; the milk comes from Sarıkız alone, and she counts as treated
        // because her health is "Tedavide".
        Assert.Equal(2, listed.GetProperty("total").GetInt32());
        Assert.Equal(28.5m, listed.GetProperty("dailyMilk").GetDecimal());
        Assert.Equal(1, listed.GetProperty("treated").GetInt32());
        Assert.Equal("Köy", listed.GetProperty("place").GetString());
        Assert.Equal(calving, listed.GetProperty("births")[0].GetProperty("date").GetString());

        // Both tags are treated, and a pending "Toplu uygulama" TarBIL task is queued for the
        // farm.
        var batch = await (await vet.PostAsJsonAsync($"/api/v1/farms/{farm}/batch-treatments", new { earTags = new[] { "TR01", "TR02" }, product = "Şap", lotCode = "L1", dose = "2 ml", withdrawalDays = 0 })).Read();
        Assert.Equal(2, batch.GetProperty("applied").GetInt32());
        Assert.True(await host.DbAsync(db => db.TarbilTasks.AnyAsync(t => t.FarmId == farm && t.Kind == "Toplu uygulama" && t.Status == "Bekliyor")));
        // After both are treated, a further batch finds no animal waiting ("uygulama bekleyen
        // yok"). Changing the campaign to Brusella then reports restarted.
        Assert.Contains("uygulama bekleyen yok", await (await vet.PostAsJsonAsync($"/api/v1/farms/{farm}/batch-treatments", new { earTags = new[] { "TR01" } })).Error(HttpStatusCode.BadRequest));
        var edited = await (await vet.PatchAsJsonAsync($"/api/v1/farms/{farm}", new { name = "Test Çiftliği", farmNo = "Köy", managerName = "Ali Veli", campaign = "Brusella" })).Read();
        Assert.True(edited.GetProperty("restarted").GetBoolean());

        // A farm that still has animals cannot be deleted.
        Assert.Contains("hayvan var", await (await vet.DeleteAsync($"/api/v1/farms/{farm}")).Error(HttpStatusCode.Conflict));
        Assert.Equal(HttpStatusCode.NoContent, (await vet.PostAsJsonAsync($"/api/v1/farm-animals/{cow}/remove", new { reason = "Satıldı" })).StatusCode);
        var others = await host.DbAsync(db => db.FarmAnimals.Where(a => a.FarmId == farm && !a.IsArchived).Select(a => a.Id).ToListAsync());
        // The remaining animals are removed as mistaken records, so no TarBIL task is queued for
        // them.
        foreach (var a in others) await vet.PostAsJsonAsync($"/api/v1/farm-animals/{a}/remove", new { reason = "yanlış kayıt" });
        // A removal queues a TarBIL task unless the reason says the record was a mistake.
        Assert.Equal(["Sürüden çıkış · TR01"], await host.DbAsync(db => db.TarbilTasks.Where(t => t.FarmId == farm && t.Kind == "Sürüden çıkış").Select(t => t.Title).ToListAsync()));
        // With no active animals left, the farm can be deleted.
        Assert.Equal(HttpStatusCode.NoContent, (await vet.DeleteAsync($"/api/v1/farms/{farm}")).StatusCode);
    }

    [Fact]
    public async Task Tarbil_queue_lists_by_status_and_marks_tasks()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        // fields holds one key and value per line, separated by a tab, so the second line's key is
        // "Aşı".
        var made = await (await vet.PostAsJsonAsync("/api/v1/tarbil", new { system = "PetVet", title = "Elle bildirim", subject = "Pamuk", occurredOn = "2026-01-05", fields = "Çip\t123\nAşı\tKuduz", note = "" })).Read();
        var id = made.GetProperty("id").GetGuid();
        Assert.Equal("Aşı", made.GetProperty("fields")[1].GetProperty("key").GetString());
        // An unknown system is refused.
        Assert.Contains("Geçersiz sistem", await (await vet.PostAsJsonAsync("/api/v1/tarbil", new { system = "Başka", title = "X" })).Error(HttpStatusCode.BadRequest));

        var reported = await (await vet.PostAsJsonAsync($"/api/v1/tarbil/{id}/status", new { status = "Bildirildi", reference = "R-1" })).Read();
        Assert.Equal("R-1", reported.GetProperty("reference").GetString());
        // Marking a task reported stores the reference and fills in who reported it.
        Assert.False(string.IsNullOrEmpty(reported.GetProperty("reportedBy").GetString()));
        var list = await (await vet.GetAsync("/api/v1/tarbil?status=Bildirildi")).Read();
        Assert.Contains(list.GetProperty("items").EnumerateArray(), t => t.GetProperty("id").GetGuid() == id);
        // At least one, because other tests on the shared fixture may add tasks.
        Assert.True(list.GetProperty("counts").GetProperty("Bildirildi").GetInt32() >= 1);

        await (await vet.PostAsJsonAsync($"/api/v1/tarbil/{id}/status", new { status = "Gerekmiyor" })).Read();
        var pending = await (await vet.PostAsJsonAsync($"/api/v1/tarbil/{id}/status", new { status = "Bekliyor" })).Read();
        // Setting a task back to "Bekliyor" clears its report time.
        Assert.Equal(JsonValueKind.Null, pending.GetProperty("reportedAtUtc").ValueKind);
        // An unknown status is refused with "Geçersiz durum".
        Assert.Contains("Geçersiz durum", await (await vet.PostAsJsonAsync($"/api/v1/tarbil/{id}/status", new { status = "Bitti" })).Error(HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task Herd_template_downloads_and_a_herd_file_previews_then_applies()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        var template = await vet.GetAsync("/api/v1/import/herd-template");
        // The template comes as an xlsx spreadsheet with a body of some size.
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", template.Content.Headers.ContentType?.MediaType);
        Assert.True((await template.Content.ReadAsByteArrayAsync()).Length > 100);

        var farm = await NewFarmAsync(vet, "Aktarım Çiftliği", "Şap aşısı");
        // TR10 already exists before the import.
        await (await vet.PostAsJsonAsync($"/api/v1/farms/{farm}/animals", new { earTag = "TR10", group = "Sağmal" })).Read();
        // Semicolon-separated rows under a header. TR10 already exists, TR11 is complete, one row
        // has no ear tag, TR12 has an unknown group, and Renk is not a known column.
        var csv = "Kulak No;Adı;Grup;Doğum Tarihi;Renk\nTR10;;Sağmal;;\nTR11;Benekli;Gebe;10.04.2021;Ala\n;Boş;Sağmal;;\nTR12;;Uçan;;\n";
        var preview = await (await vet.PostAsync($"/api/v1/farms/{farm}/animals/import", File("suru.csv", csv))).Read();
        Assert.Equal(2, preview.GetProperty("added").GetInt32());
        Assert.Equal(1, preview.GetProperty("skipped").GetInt32());
        Assert.Equal(1, preview.GetProperty("problemCount").GetInt32());
        Assert.Equal(1, preview.GetProperty("warningCount").GetInt32());
        Assert.Equal("Renk", preview.GetProperty("unknownColumns")[0].GetString());
        // The preview writes nothing, so the farm still has only TR10.
        Assert.Equal(1, await host.DbAsync(db => db.FarmAnimals.CountAsync(a => a.FarmId == farm)));

        var applied = await (await vet.PostAsync($"/api/v1/farms/{farm}/animals/import?apply=true", File("suru.csv", csv))).Read();
        Assert.True(applied.GetProperty("applied").GetBoolean());
        // Applying adds the two new animals: 1 + 2 = 3.
        Assert.Equal(3, await host.DbAsync(db => db.FarmAnimals.CountAsync(a => a.FarmId == farm)));
        // Uploading the same file again leaves nothing to do.
        Assert.True((await (await vet.PostAsync($"/api/v1/farms/{farm}/animals/import", File("suru.csv", csv))).Read()).GetProperty("nothingToDo").GetBoolean());
    }
}
