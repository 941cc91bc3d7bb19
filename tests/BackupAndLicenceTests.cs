/*
 * Covers backups, network sharing, connected computers, the owner portal and the licence, mostly
 * through the HTTP API. Most tests use the shared JobHost fixture, so data they add stays for
 * later tests. Tests that need their own settings, data folder or clean state start a separate
 * TestHost and dispose it. Workers are either built from a host's services and run once, or found
 * among its hosted services and watched against the fixture's start clock.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WELVOLIA.Api;
using WELVOLIA.Domain.Entities;

namespace WELVOLIA.Tests;

/// <summary>Backups and the backup worker, network info, connected computers, the owner portal, the licence and its worker.</summary>
public class BackupAndLicenceTests(JobHost fixture) : IClassFixture<JobHost>
{
    private TestHost Host => fixture.Host;

    [Fact]
    public async Task Admin_sets_keeps_takes_and_downloads_a_backup()
    {
        var admin = await Host.SignInAsync(TestHost.Admin);
        // keep = 7 is accepted, while 10 is refused in the next test, so only some retention
        // counts are allowed.
        var settings = await (await admin.PutAsJsonAsync("/api/v1/backups/settings", new { keep = 7 })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(settings.GetProperty("available").GetBoolean());
        Assert.Equal(7, settings.GetProperty("keep").GetInt32());

        var taken = await admin.PostAsJsonAsync("/api/v1/backups", new { });
        Assert.Equal(HttpStatusCode.OK, taken.StatusCode);
        var reply = await taken.Content.ReadFromJsonAsync<JsonElement>();
        var name = reply.GetProperty("file").GetProperty("name").GetString()!;
        // A backup taken by hand is named with the -elle suffix and appears at once in the state
        // returned with it.
        Assert.EndsWith("-elle.zip", name);
        Assert.Contains(reply.GetProperty("state").GetProperty("items").EnumerateArray(), i => i.GetProperty("name").GetString() == name);

        var list = await admin.GetFromJsonAsync<JsonElement>("/api/v1/backups");
        Assert.False(list.GetProperty("stale").GetBoolean());

        var bytes = await admin.GetByteArrayAsync($"/api/v1/backups/{name}/download");
        // The download is a zip archive whose entries include the database file welvolia.db.
        using var zip = new ZipArchive(new MemoryStream(bytes));
        Assert.Contains(zip.Entries, e => e.FullName == "welvolia.db");
    }

    [Fact]
    public async Task Backup_rules_refuse_other_roles_unknown_counts_and_names()
    {
        var reception = await Host.SignInAsync(TestHost.Reception);
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.PostAsJsonAsync("/api/v1/backups", new { })).StatusCode);

        var admin = await Host.SignInAsync(TestHost.Admin);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/backups/settings", new { keep = 10 })).StatusCode);
        // A well-formed automatic backup name that does not exist gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/v1/backups/welvolia-yedek-20200101-030000-otomatik.zip/download")).StatusCode);
        // The encoded ..%2F name is answered 404 like an unknown backup, rather than reaching the
        // database file beside the backup folder.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/v1/backups/..%2Fwelvolia.db/download")).StatusCode);
    }

    [Fact]
    public async Task Backup_worker_takes_the_days_backup_once_after_three()
    {
        await using var host = await TestHost.StartAsync();
        // A new worker is built from the host's services rather than taken from its hosted ones.
        // Running it twice checks that the second run adds no second automatic backup.
        var worker = ActivatorUtilities.CreateInstance<BackupWorker>(host.Services);
        await worker.RunOnceAsync(CancellationToken.None);
        await worker.RunOnceAsync(CancellationToken.None);

        var automatic = host.Services.GetRequiredService<BackupService>().List().Count(f => f.Kind == "Otomatik");
        // İstanbul saatiyle 03:00'ten önce yedek alınmaz; sonra günde bir kez alınır.
        Assert.Equal((DateTime.UtcNow + WELVOLIA.Infrastructure.Seed.Istanbul).Hour >= 3 ? 1 : 0, automatic);
    }

    [Fact]
    public async Task Restore_script_brings_back_the_newest_backup_with_the_server_stopped()
    {
        // The test has its own data folder because the script replaces the database in it.
        var folder = Path.Combine(Path.GetTempPath(), $"welvolia-restore-{Guid.NewGuid():N}");
        using var cleanup = new TempFolder(folder);
        var settings = new Dictionary<string, string?> { ["Database:DataFolder"] = folder };
        string name;
        // The first host is disposed at the end of this block, so the server is stopped before the
        // script touches its database.
        await using (var before = await TestHost.StartAsync(settings))
        {
            var admin = await before.SignInAsync(TestHost.Admin);
            name = (await (await admin.PostAsJsonAsync("/api/v1/backups", new { })).Read()).GetProperty("file").GetProperty("name").GetString()!;
            // This owner is added after the backup, so a correct restore must remove it.
            await (await admin.PostAsJsonAsync("/api/v1/owners", new { fullName = "Yedekten Sonra", phone = "0555 800 00 01" })).Read();
        }

        // The script ships beside the server (and so beside the tests that reference it).
        var script = Path.Combine(AppContext.BaseDirectory, "yedekten-don.ps1");
        // pwsh must be on the PATH. The script gets the data folder through -Veri.
        using var pwsh = Process.Start(new ProcessStartInfo("pwsh", ["-NoProfile", "-NonInteractive", "-File", script, "-Veri", folder])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output and error are joined and become the failure message when the exit code
        // is not 0.
        var output = await pwsh.StandardOutput.ReadToEndAsync() + await pwsh.StandardError.ReadToEndAsync();
        await pwsh.WaitForExitAsync();
        Assert.True(pwsh.ExitCode == 0, output);
        // The script prints the name of the backup it restored, which shows that it picked the
        // newest one taken above.
        Assert.Contains(name, output);

        await using var after = await TestHost.StartAsync(settings);
        Assert.False(await after.DbAsync(db => db.Owners.AnyAsync(o => o.FullName == "Yedekten Sonra")));
        // The owner added after the backup is gone, but the owners from the backup are back.
        Assert.True(await after.DbAsync(db => db.Owners.AnyAsync()));
    }

    [Fact]
    public async Task Network_info_lists_no_addresses_while_sharing_is_off()
    {
        var vet = await Host.SignInAsync(TestHost.Vet);
        var network = await vet.GetFromJsonAsync<JsonElement>("/api/v1/network");
        Assert.False(network.GetProperty("shared").GetBoolean());
        // The fixture does not share on the network, so no addresses are listed.
        Assert.Empty(network.GetProperty("addresses").EnumerateArray());
        Assert.Equal(Environment.MachineName, network.GetProperty("machine").GetString());
    }

    [Fact]
    public async Task Lan_responder_answers_a_discovery_probe_while_sharing_is_on()
    {
        int port;
        // Binding port 0 makes the system hand out a free UDP port. The client is released at once
        // so the host can bind that port for discovery.
        using (var free = new System.Net.Sockets.UdpClient(0)) port = ((IPEndPoint)free.Client.LocalEndPoint!).Port;
        await using var host = await TestHost.StartAsync(new Dictionary<string, string?> { ["Network:Share"] = "true", ["Network:DiscoveryPort"] = port.ToString() });
        var found = await WELVOLIA.Lan.LanDiscovery.FindAsync(1500, port);
        Assert.Contains(found, server => server.Clinic == "WELVOLIA Merkez Klinik");
    }

    [Fact]
    public async Task Admin_lists_and_removes_connected_computers()
    {
        await Host.DbAsync(async db =>
        {
            // Adds two extra computers directly in the database; the count below also includes the
            // main computer.
            db.LicensedDevices.AddRange(new LicensedDevice { DeviceId = "kabul0000000000001", Name = "Kabul PC" },
                new LicensedDevice { DeviceId = "muayene00000000002", Name = "Muayene PC" });
            return await db.SaveChangesAsync();
        });
        var admin = await Host.SignInAsync(TestHost.Admin);
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/v1/license/devices");
        Assert.Equal(3, list.GetProperty("used").GetInt32());   // ana bilgisayar + iki ek bilgisayar
        // seats is JSON null in this unlicensed fixture.
        Assert.Equal(JsonValueKind.Null, list.GetProperty("seats").ValueKind);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/v1/license/devices/kabul0000000000001")).StatusCode);
        // The second delete of the same device gives 404, so removal is not repeatable.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/v1/license/devices/kabul0000000000001")).StatusCode);
        var after = await admin.GetFromJsonAsync<JsonElement>("/api/v1/license/devices");
        Assert.Equal(["Muayene PC"], after.GetProperty("devices").EnumerateArray().Select(d => d.GetProperty("name").GetString()));

        var reception = await Host.SignInAsync(TestHost.Reception);
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.GetAsync("/api/v1/license/devices")).StatusCode);
    }

    [Fact]
    public async Task Owner_portal_link_opens_the_public_pet_page_until_renewed_or_closed()
    {
        // Takes the first animal by name and lists all pets of its owner in name order. The public
        // page must show exactly these, in that order.
        var (ownerId, pets) = await Host.DbAsync(async db =>
        {
            var animal = await db.Animals.OrderBy(a => a.Name).FirstAsync();
            return (animal.OwnerId, await db.Animals.Where(a => a.OwnerId == animal.OwnerId).Select(a => a.Name).OrderBy(n => n).ToListAsync());
        });
        var vet = await Host.SignInAsync(TestHost.Vet);
        var key = (await (await vet.PostAsJsonAsync($"/api/v1/owners/{ownerId}/portal", new { })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("key").GetString();
        Assert.True((await vet.GetFromJsonAsync<JsonElement>($"/api/v1/owners/{ownerId}/portal")).GetProperty("active").GetBoolean());

        var visitor = Host.Client();
        var page = await visitor.GetFromJsonAsync<JsonElement>($"/api/v1/public/owner/{key}");
        Assert.Equal(pets, page.GetProperty("pets").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        Assert.False(string.IsNullOrEmpty(page.GetProperty("clinic").GetProperty("name").GetString()));

        var renewed = (await (await vet.PostAsJsonAsync($"/api/v1/owners/{ownerId}/portal?renew=true", new { })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("key").GetString();
        // renew=true issues a new key, and the old one stops working at once.
        Assert.Equal(HttpStatusCode.NotFound, (await visitor.GetAsync($"/api/v1/public/owner/{key}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await visitor.GetAsync($"/api/v1/public/owner/{renewed}")).StatusCode);

        await vet.DeleteAsync($"/api/v1/owners/{ownerId}/portal");
        // Deleting the portal closes the current key as well.
        Assert.Equal(HttpStatusCode.NotFound, (await visitor.GetAsync($"/api/v1/public/owner/{renewed}")).StatusCode);
    }

    [Fact]
    public async Task Licence_activation_is_refused_or_unreachable_and_leaves_no_licence()
    {
        var admin = await Host.SignInAsync(TestHost.Admin);
        // A key in the wrong format is refused with 400 before any server call, and the reply
        // shows the expected pattern.
        var malformed = await admin.PostAsJsonAsync("/api/v1/license/activate", new { key = "ABC-123" });
        Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
        Assert.Contains("NESTA-XXXX-XXXX-XXXX", await malformed.Content.ReadAsStringAsync());

        var clock = Stopwatch.StartNew();
        // Lower case and spaces pass the format check, unlike ABC-123. The request therefore fails
        // at the server step with "ulaşılamadı" instead, and must do so within 20 seconds.
        var unreachable = await admin.PostAsJsonAsync("/api/v1/license/activate", new { key = "nesta aaaa bbbb cccc" });
        Assert.Equal(HttpStatusCode.BadRequest, unreachable.StatusCode);
        Assert.Contains("ulaşılamadı", await unreachable.Content.ReadAsStringAsync());
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));

        var refresh = await admin.PostAsJsonAsync("/api/v1/license/refresh", new { });
        Assert.False((await refresh.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("serverReached").GetBoolean());
        var status = await Host.Client().GetFromJsonAsync<JsonElement>("/api/v1/license");
        // Neither the failed activation nor the refresh left a licence behind.
        Assert.Equal(("none", false), (status.GetProperty("state").GetString(), status.GetProperty("usable").GetBoolean()));
    }

    [Fact]
    public async Task Licence_activation_goes_to_the_License_ServerUrl_and_a_refusal_leaves_no_licence()
    {
        // A listener on loopback stands in for the licence server and refuses every key.
        var asked = new List<string>();
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system choose the port. Urls.Single() gives the bound address once
        // StartAsync has run.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var licenceServer = builder.Build();
        licenceServer.MapPost("/{**path}", (HttpContext http) =>
        {
            asked.Add(http.Request.Path);
            // Every key is refused with 403 and a code and message, whatever path is asked.
            return Results.Json(new { code = "anahtar_gecersiz", message = "Bu anahtar tanınmıyor." }, statusCode: 403);
        });
        await licenceServer.StartAsync();

        await using var host = await TestHost.StartAsync(new Dictionary<string, string?> { ["License:ServerUrl"] = licenceServer.Urls.Single() });
        var admin = await host.SignInAsync(TestHost.Admin);
        var refused = await admin.PostAsJsonAsync("/api/v1/license/activate", new { key = "NESTA-AAAA-BBBB-CCCC" });
        // The licence server's message is passed on inside a 400 reply.
        Assert.Contains("Bu anahtar tanınmıyor.", await refused.Error(HttpStatusCode.BadRequest));
        // The activation request went to /api/v1/activate under the configured ServerUrl, and to
        // nothing else.
        Assert.Equal(["/api/v1/activate"], asked);
        var status = await host.Client().GetFromJsonAsync<JsonElement>("/api/v1/license");
        Assert.Equal(("none", false), (status.GetProperty("state").GetString(), status.GetProperty("usable").GetBoolean()));
    }

    [Fact]
    public async Task Licence_is_activated_only_from_the_host_or_by_an_administrator()
    {
        var reception = await Host.SignInAsync(TestHost.Reception);
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.PostAsJsonAsync("/api/v1/license/activate", new { key = "NESTA-AAAA-BBBB-CCCC" })).StatusCode);
        // An anonymous client is refused with 403 as well, not just a signed-in non-administrator.
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.Client().PostAsJsonAsync("/api/v1/license/activate", new { key = "NESTA-AAAA-BBBB-CCCC" })).StatusCode);
    }

    [Fact]
    public async Task Licence_worker_keeps_running_without_a_licence_server()
    {
        // Takes the LicenseWorker that the fixture host actually runs among its hosted services.
        var worker = Host.Services.GetServices<IHostedService>().OfType<LicenseWorker>().Single();
        // İlk yoklama açılıştan 15 saniye sonra yapılır.
        var wait = TimeSpan.FromSeconds(17) - fixture.Started.Elapsed;
        if (wait > TimeSpan.Zero) await Task.Delay(wait);
        // ExecuteTask still running shows the worker's loop survived the failed poll instead of
        // ending.
        Assert.False(worker.ExecuteTask!.IsCompleted);
    }
}
