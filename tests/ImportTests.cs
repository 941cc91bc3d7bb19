/*
 * Posts a small semicolon-separated owner-and-animal file to the import endpoint three times:
 * first as a preview, then with apply=true, then again to show that known owners and animals are
 * matched instead of duplicated. Only a user with settings rights may import or fetch the
 * template, and a non-spreadsheet file type is refused.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

namespace WELVOLIA.Tests;

/// <summary>Owners and animals import: template, preview, apply.</summary>
public class ImportTests(JobHost fixture) : IClassFixture<JobHost>
{
    readonly TestHost host = fixture.Host;

    [Fact]
    public async Task Owner_file_previews_then_applies_and_matches_known_owners()
    {
        var admin = await host.SignInAsync(TestHost.Admin);
        var template = await admin.GetAsync("/api/v1/import/template");
        Assert.Equal(HttpStatusCode.OK, template.StatusCode);
        // The template is checked only for having some size, which shows a real file came back.
        Assert.True((await template.Content.ReadAsByteArrayAsync()).Length > 100);

        // Two rows share one owner and phone, giving one new owner with two animals. The row with
        // no owner is the single problem, and the extra Boy column is reported as unknown. Dates
        // use dd.MM.yyyy and decimals use a comma.
        var csv = "Sahip Ad Soyad;Telefon;Hasta Adı;Tür;Doğum Tarihi;Kilo (kg);Boy\n" +
                  "Deniz Aktarım;0532 123 45 67;Fındık;Kedi;15.03.2021;4,2;30\n" +
                  "Deniz Aktarım;0532 123 45 67;Ceviz;Köpek;;;\n" +
                  ";;Sahipsiz;Kedi;;;\n";
        var preview = await (await admin.PostAsync("/api/v1/import/owners-animals", FarmTests.File("liste.csv", csv))).Read();
        Assert.False(preview.GetProperty("applied").GetBoolean());
        Assert.Equal(1, preview.GetProperty("ownersNew").GetInt32());
        Assert.Equal(2, preview.GetProperty("animalsNew").GetInt32());
        Assert.Equal(1, preview.GetProperty("problemCount").GetInt32());
        Assert.Equal("Boy", preview.GetProperty("unknownColumns")[0].GetString());
        // A preview writes nothing: the owner is still absent afterwards.
        Assert.False(await host.DbAsync(db => db.Owners.AnyAsync(o => o.FullName == "Deniz Aktarım")));

        var applied = await (await admin.PostAsync("/api/v1/import/owners-animals?apply=true", FarmTests.File("liste.csv", csv))).Read();
        Assert.Equal(2, applied.GetProperty("animalsNew").GetInt32());
        Assert.Equal(2, await host.DbAsync(db => db.Animals.CountAsync(a => a.Owner!.FullName == "Deniz Aktarım")));

        // Re-importing the same file matches the owner and skips both animals, leaving nothing to
        // do.
        var again = await (await admin.PostAsync("/api/v1/import/owners-animals", FarmTests.File("liste.csv", csv))).Read();
        Assert.Equal(1, again.GetProperty("ownersMatched").GetInt32());
        Assert.Equal(2, again.GetProperty("animalsSkipped").GetInt32());
        Assert.True(again.GetProperty("nothingToDo").GetBoolean());
    }

    [Fact]
    public async Task Import_refuses_other_files_and_needs_settings_permission()
    {
        var admin = await host.SignInAsync(TestHost.Admin);
        // A .pdf upload is refused by its type.
        Assert.Contains("Yalnızca Excel", await (await admin.PostAsync("/api/v1/import/owners-animals", FarmTests.File("liste.pdf", "x"))).Error(HttpStatusCode.BadRequest));
        var vet = await host.SignInAsync(TestHost.Vet);
        // The vet lacks settings permission, so both the upload and the template are forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await vet.PostAsync("/api/v1/import/owners-animals", FarmTests.File("liste.csv", "a;b\n1;2"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await vet.GetAsync("/api/v1/import/template")).StatusCode);
    }
}
