/*
 * Integration tests for owners and patients against a shared host with seeded demo data. Clients
 * signed in under different roles drive the HTTP API. They cover owner registration, search and
 * edits that need a version, the owner directory with tags and recall messaging, the versioned
 * consent text and per-owner consent records, and patient registration, weights and file
 * attachments. Most tests register new records through NewPatientAsync or the owners endpoint,
 * each with its own phone number, so tests sharing the host do not match each other's rows. Side
 * effects the API does not return, such as queued recall messages, are read straight from the
 * database.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace WELVOLIA.Tests;

/// <summary>Owners, owner directory/tags/recall, consent text and records; patients, weights and attachments.</summary>
public class OwnerPatientTests(JobHost fx) : IClassFixture<JobHost>
{
    /// <summary>
    /// A short byte sample the upload accepts, and that is later served back as image/png byte for
    /// byte; the text sample in the attachment test is refused instead.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, 0x49, 0x48, 0x44, 0x52];

    /// <summary>
    /// Creates the animal and its owner in one call through newOwner. Both ids are returned, so
    /// tests can work on either.
    /// </summary>
    private async Task<(string owner, string animal)> NewPatientAsync(HttpClient c, string name, string phone)
    {
        var r = await c.PostAsJsonAsync("/api/v1/animals", new
        {
            newOwner = new { fullName = name + " Sahibi", phone, messagingConsent = true },
            name, species = "Kedi", sex = "Dişi", neutered = false, weightKg = 3.5m,
        });
        // Created is required here, so a failed setup stops the test at once rather than later
        // with a missing property.
        Assert.Equal(HttpStatusCode.Created, r.StatusCode);
        var j = await r.Content.ReadFromJsonAsync<JsonElement>();
        return (j.GetProperty("ownerId").GetString()!, j.GetProperty("id").GetString()!);
    }

    [Fact]
    public async Task Owner_is_registered_found_and_edited_with_a_version_check()
    {
        var c = await fx.Host.SignInAsync(TestHost.Reception);
        var created = await c.PostAsJsonAsync("/api/v1/owners", new { fullName = "Zeynep Arı", phone = "0555 444 11 22", kvkkConsent = true });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        // Searching by part of the spaced phone number must find exactly this owner, so the digits
        // are matched as typed, spaces included.
        var found = await c.GetFromJsonAsync<JsonElement>("/api/v1/owners?q=444 11");
        Assert.Equal(id, Assert.Single(found.EnumerateArray()).GetProperty("id").GetString());
        var owner = await c.GetFromJsonAsync<JsonElement>($"/api/v1/owners/{id}");
        // The version read here must go back with each edit; the server refuses an edit whose
        // version no longer matches.
        var version = owner.GetProperty("version").GetInt64();

        var edit = await c.PatchAsJsonAsync($"/api/v1/owners/{id}", new { fullName = "Zeynep Arıcı", phone = "0555 444 11 22", version });
        Assert.Equal(HttpStatusCode.NoContent, edit.StatusCode);
        Assert.Equal("Zeynep Arıcı", (await c.GetFromJsonAsync<JsonElement>($"/api/v1/owners/{id}")).GetProperty("fullName").GetString());
        // A second edit from the same (now stale) card is refused.
        var stale = await c.PatchAsJsonAsync($"/api/v1/owners/{id}", new { fullName = "Eski", phone = "0555 444 11 22", version });
        // The first edit moved the stored version on, so sending the same version again gives a
        // conflict instead of overwriting.
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }

    [Fact]
    public async Task Owner_and_patient_need_name_and_phone()
    {
        var c = await fx.Host.SignInAsync(TestHost.Reception);
        // A phone made only of whitespace counts as missing.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/v1/owners", new { fullName = "Ad", phone = " " })).StatusCode);
        // Neither ownerId nor newOwner is given, so the animal has no owner and the request is
        // bad.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/v1/animals", new { name = "Bulut", species = "Kedi", sex = "Dişi" })).StatusCode);
        // An ownerId that does not exist is reported as not found rather than as a bad request.
        Assert.Equal(HttpStatusCode.NotFound, (await c.PostAsJsonAsync("/api/v1/animals", new { ownerId = Guid.NewGuid(), name = "Bulut", species = "Kedi", sex = "Dişi" })).StatusCode);
    }

    [Fact]
    public async Task Directory_tags_and_recall_queue_messages()
    {
        var c = await fx.Host.SignInAsync(TestHost.Reception);
        var (owner, _) = await NewPatientAsync(c, "Fındık", "0555 700 00 01");

        // The first two tags differ only in letter case, so they count as one; three tags in, two
        // come back.
        var tags = await c.PutAsJsonAsync($"/api/v1/owners/{owner}/tags", new { tags = new[] { "Kedi kulübü", "KEDİ KULÜBÜ", "Aşı" } });
        Assert.Equal(2, (await tags.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("tags").GetArrayLength());
        // Six tags are refused as a whole.
        var six = await c.PutAsJsonAsync($"/api/v1/owners/{owner}/tags", new { tags = new[] { "a", "b", "c", "d", "e", "f" } });
        Assert.Equal(HttpStatusCode.BadRequest, six.StatusCode);

        // Filtering the directory by a tag just saved finds only this owner, and marks it
        // recallable since the owner has no recent visit.
        var dir = await c.GetFromJsonAsync<JsonElement>("/api/v1/owners/directory?group=Aşı");
        var row = Assert.Single(dir.GetProperty("rows").EnumerateArray());
        Assert.Equal(owner, row.GetProperty("id").GetString());
        Assert.True(row.GetProperty("recallable").GetBoolean());

        // A demo owner came in today: skipped, not messaged.
        var recent = (await c.GetFromJsonAsync<JsonElement>("/api/v1/owners?q=Ayşe")).EnumerateArray().First().GetProperty("id").GetString();
        // The recall call mixes a new owner with a seeded demo owner who visited today; only the
        // demo owner is listed as not recallable.
        var recall = await c.PostAsJsonAsync("/api/v1/owners/recall", new { ownerIds = new[] { owner, recent } });
        var r = await recall.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Yakın zamanda geldi", Assert.Single(r.GetProperty("notRecallable").EnumerateArray()).GetProperty("reason").GetString());
        // The recall message is read from the database because the API does not return it. The
        // body names the pet, which shows the template was filled from the owner's animal.
        var queued = await fx.Host.DbAsync(db => db.Messages.Where(m => m.Kind == "Geri çağırma" && m.OwnerId == Guid.Parse(owner)).ToListAsync());
        Assert.Contains("Fındık", Assert.Single(queued).Body);

        // Within the cooldown the same owner is not called again.
        var again = await (await c.PostAsJsonAsync("/api/v1/owners/recall", new { ownerIds = new[] { owner } })).Content.ReadFromJsonAsync<JsonElement>();
        // The owner just recalled now appears under notRecallable.
        Assert.Equal(1, again.GetProperty("notRecallable").GetArrayLength());
    }

    [Fact]
    public async Task Consent_text_is_versioned_and_only_settings_managers_save_it()
    {
        var admin = await fx.Host.SignInAsync(TestHost.Admin);
        // The body contains a placeholder that the saved response renders with the clinic's name,
        // as the next assertion checks.
        var body = "{klinik} olarak kişisel verilerinizi KVKK kapsamında muayene ve iletişim amacıyla işliyoruz. Açık rıza veriyorum.";
        var saved = await (await admin.PutAsJsonAsync("/api/v1/consent/text", new { body })).Content.ReadFromJsonAsync<JsonElement>();
        var version = saved.GetProperty("version").GetInt32();
        Assert.StartsWith("WELVOLIA Merkez Klinik olarak", saved.GetProperty("rendered").GetString());
        // The same text again opens no new version; a short one is refused.
        var same = await (await admin.PutAsJsonAsync("/api/v1/consent/text", new { body = body + "\r\n" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(version, same.GetProperty("version").GetInt32());
        // A body as short as this one is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/consent/text", new { body = "kısa" })).StatusCode);

        // The text of an earlier version can still be fetched by its number, unchanged.
        var old = await admin.GetFromJsonAsync<JsonElement>($"/api/v1/consent/text/{version}");
        Assert.Equal(body, old.GetProperty("body").GetString());

        var vet = await fx.Host.SignInAsync(TestHost.Vet);
        // Vets can read the consent text but cannot save it; saving is limited to roles that
        // manage settings.
        Assert.Equal(HttpStatusCode.Forbidden, (await vet.PutAsJsonAsync("/api/v1/consent/text", new { body = body + " Ek." })).StatusCode);
    }

    [Fact]
    public async Task Consent_records_are_added_and_withdrawn_with_a_method()
    {
        var c = await fx.Host.SignInAsync(TestHost.Reception);
        var created = await c.PostAsJsonAsync("/api/v1/owners", new { fullName = "Rıza Sahibi", phone = "0555 700 00 02" });
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        // A consent record with no method is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync($"/api/v1/owners/{id}/consents", new { kvkk = true })).StatusCode);
        // Granting KVKK and messaging together writes two records.
        var grant = await c.PostAsJsonAsync($"/api/v1/owners/{id}/consents", new { kvkk = true, messaging = true, method = "Islak imzalı form", note = "Dosyada" });
        Assert.Equal(HttpStatusCode.OK, grant.StatusCode);
        // A withdrawal adds a record rather than removing one, so this test ends with three
        // records.
        var withdraw = await c.PostAsJsonAsync($"/api/v1/owners/{id}/consents", new { kvkk = false });
        Assert.Equal(HttpStatusCode.OK, withdraw.StatusCode);

        var records = (await c.GetFromJsonAsync<JsonElement>($"/api/v1/owners/{id}/consents")).EnumerateArray().ToList();
        Assert.Equal(3, records.Count);
        Assert.Contains(records, r => r.GetProperty("kind").GetString() == "KVKK açık rıza" && !r.GetProperty("granted").GetBoolean());
        // Each record holds the display name of the signed-in reception user as its author.
        Assert.All(records, r => Assert.Equal("Selin T.", r.GetProperty("by").GetString()));
        var text = (await c.GetFromJsonAsync<JsonElement>("/api/v1/consent/text")).GetProperty("version").GetInt32();
        // The KVKK grant is tied to the consent text version current when it was recorded; a null
        // version is read as 0 so it cannot match.
        Assert.Contains(records, r => r.GetProperty("granted").GetBoolean() && r.GetProperty("kind").GetString() == "KVKK açık rıza"
            && (r.GetProperty("version").ValueKind == JsonValueKind.Null ? 0 : r.GetProperty("version").GetInt32()) == text);
        // After the withdrawal the owner card no longer shows a KVKK consent time.
        Assert.Null((await c.GetFromJsonAsync<JsonElement>($"/api/v1/owners/{id}")).GetProperty("kvkkConsentAtUtc").GetString());
    }

    [Fact]
    public async Task Patient_is_registered_found_edited_and_weighed()
    {
        var c = await fx.Host.SignInAsync(TestHost.Vet);
        var (_, id) = await NewPatientAsync(c, "Karamel", "0555 700 00 03");

        // The search ignores case: lowercase karamel finds Karamel.
        var list = await c.GetFromJsonAsync<JsonElement>("/api/v1/animals?q=karamel");
        Assert.Equal(id, Assert.Single(list.GetProperty("items").EnumerateArray()).GetProperty("id").GetString());
        var file = await c.GetFromJsonAsync<JsonElement>($"/api/v1/animals/{id}");
        // Even though no identifier was sent, the new file shows Mikroçip as its identifier type.
        Assert.Equal("Mikroçip", file.GetProperty("identifierType").GetString());
        // The weight given at registration becomes the first weight entry.
        Assert.Single(file.GetProperty("weights").EnumerateArray());

        // Editing with a new weight adds a second entry; the version from the file guards the edit
        // as it does for owners.
        var edit = await c.PatchAsJsonAsync($"/api/v1/animals/{id}", new { name = "Karamel", species = "Kedi", sex = "Dişi", neutered = true, weightKg = 3.9m, version = file.GetProperty("version").GetInt64() });
        Assert.Equal(HttpStatusCode.NoContent, edit.StatusCode);
        // A zero weight is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync($"/api/v1/animals/{id}/weights", new { weightKg = 0 })).StatusCode);
        // A weight can be logged with its own measurement date.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsJsonAsync($"/api/v1/animals/{id}/weights", new { weightKg = 4.1m, measuredOn = "2025-01-05" })).StatusCode);

        file = await c.GetFromJsonAsync<JsonElement>($"/api/v1/animals/{id}");
        Assert.Equal(4.1m, file.GetProperty("weightKg").GetDecimal());
        // Three entries in all: the weight at registration, the one from the edit and the one
        // posted directly. The file's current weight is the 4.1 posted last.
        Assert.Equal(3, file.GetProperty("weights").GetArrayLength());
        Assert.True(file.GetProperty("neutered").GetBoolean());
    }

    [Fact]
    public async Task Demo_patient_file_shows_its_history()
    {
        var c = await fx.Host.SignInAsync(TestHost.Vet);
        // Relies on the seeded demo patient, whose owner, vaccinations and weight history come
        // from the demo data.
        var luna = (await c.GetFromJsonAsync<JsonElement>("/api/v1/animals?q=Luna")).GetProperty("items")[0].GetProperty("id").GetString();
        var file = await c.GetFromJsonAsync<JsonElement>($"/api/v1/animals/{luna}");
        Assert.Equal("Ayşe Demir", file.GetProperty("owner").GetProperty("name").GetString());
        // Expects the seeded rabies (Kuduz) vaccination to show 12 in its days field.
        Assert.Contains(file.GetProperty("vaccinations").EnumerateArray(), v => v.GetProperty("name").GetString() == "Kuduz" && v.GetProperty("days").GetInt32() == 12);
        Assert.Equal(7, file.GetProperty("weights").GetArrayLength());
    }

    [Fact]
    public async Task Attachment_is_uploaded_listed_downloaded_made_photo_and_deleted()
    {
        var c = await fx.Host.SignInAsync(TestHost.Vet);
        var (_, id) = await NewPatientAsync(c, "Duman", "0555 700 00 04");

        // Sends every file as application/octet-stream, so the server has to work out the real
        // type from the content.
        async Task<HttpResponseMessage> Upload(byte[] bytes, string name)
        {
            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "file", name);
            form.Add(new StringContent("Görüntüleme"), "kind");
            form.Add(new StringContent("Röntgen"), "note");
            return await c.PostAsync($"/api/v1/animals/{id}/attachments", form);
        }
        // The file name ends in .png, but the content is text, so it is refused: the content is
        // checked, not the extension.
        Assert.Equal(HttpStatusCode.BadRequest, (await Upload("MZ-not-an-image"u8.ToArray(), "x.png")).StatusCode);
        // The name is sent as a full Windows path; the stored file name keeps only the last part.
        var up = await Upload(Png, @"C:\yol\röntgen.png");
        Assert.Equal(HttpStatusCode.Created, up.StatusCode);
        var fileId = (await up.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        var list = await c.GetFromJsonAsync<JsonElement>($"/api/v1/animals/{id}/attachments");
        var item = Assert.Single(list.GetProperty("items").EnumerateArray());
        Assert.Equal("röntgen.png", item.GetProperty("fileName").GetString());
        Assert.Equal("Görüntüleme", item.GetProperty("kind").GetString());

        var download = await c.GetAsync($"/api/v1/files/{fileId}");
        Assert.Equal("image/png", download.Content.Headers.ContentType!.MediaType);
        // The download carries a content type found from the bytes, and returns exactly the bytes
        // uploaded.
        Assert.Equal(Png, await download.Content.ReadAsByteArrayAsync());

        var photo = await c.PostAsJsonAsync($"/api/v1/animals/{id}/photo", new { attachmentId = fileId });
        // Making the attachment the photo stores a photo key of the form file: plus the attachment
        // id.
        Assert.Equal("file:" + fileId, (await photo.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("photoKey").GetString());

        // Deleting the attachment also clears the photo that points to it, and the file can no
        // longer be downloaded.
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/v1/attachments/{fileId}")).StatusCode);
        Assert.Empty((await c.GetFromJsonAsync<JsonElement>($"/api/v1/animals/{id}/attachments")).GetProperty("items").EnumerateArray());
        Assert.Equal(JsonValueKind.Null, (await c.GetFromJsonAsync<JsonElement>($"/api/v1/animals/{id}")).GetProperty("photoKey").ValueKind);
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/v1/files/{fileId}")).StatusCode);
    }
}
