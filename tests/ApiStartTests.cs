/*
 * Starts the real Program against an empty, unlicensed data folder and checks the licence gate.
 * The data API answers 402 with status "lisans", while the licence endpoint reports state "none"
 * and not usable. The other two tests go through TestHost, signing in a seeded user and refusing a
 * wrong password. TempFolder removes each test's own folder afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace WELVOLIA.Tests;

/// <summary>The server starts behind the licence gate; sign-in through the test host.</summary>
public class ApiStartTests
{
    [Fact]
    public async Task Real_program_answers_the_licence_state_and_402_elsewhere()
    {
        // A fresh GUID folder means each run starts with no database and no licence, so the gate
        // is always closed here.
        var folder = Path.Combine(Path.GetTempPath(), $"welvolia-start-{Guid.NewGuid():N}");
        using var cleanup = new TempFolder(folder);
        // The settings aim the database at the empty folder and set each AutoRun switch to false,
        // keeping the test to the requests it makes.
        await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("Database:DataFolder", folder).UseSetting("Backup:AutoRun", "false")
            .UseSetting("Messaging:AutoRun", "false").UseSetting("Iys:AutoRun", "false"));
        var client = factory.CreateClient();

        var owners = await client.GetAsync("/api/v1/owners");
        Assert.Equal(HttpStatusCode.PaymentRequired, owners.StatusCode);
        Assert.Equal("lisans", (await owners.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());

        var license = await client.GetFromJsonAsync<JsonElement>("/api/v1/license");
        Assert.Equal("none", license.GetProperty("state").GetString());
        Assert.False(license.GetProperty("usable").GetBoolean());

        // WebApplicationFactory runs in Development, where Program serves the Swagger document.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/swagger/v1/swagger.json")).StatusCode);
    }

    [Fact]
    public async Task Demo_user_signs_in_and_reads_me()
    {
        await using var host = await TestHost.StartAsync();
        var client = await host.SignInAsync(TestHost.Vet);

        var me = await client.GetFromJsonAsync<JsonElement>("/api/v1/users/me");
        Assert.Equal(TestHost.Vet, me.GetProperty("email").GetString());
        Assert.Equal("Hekim", me.GetProperty("role").GetString());
    }

    [Fact]
    public async Task Wrong_password_is_refused()
    {
        await using var host = await TestHost.StartAsync();
        var client = host.Client();

        var login = await client.PostAsJsonAsync("/api/v1/auth/login", new { email = TestHost.Vet, password = "yanlis-parola" });
        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
        // A failed login must not set a cookie, which is why the following /me call on the same
        // client is still anonymous and gets 401.
        Assert.False(login.Headers.Contains("Set-Cookie"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/users/me")).StatusCode);
    }
}

/// <summary>Deletes a test's own data folder when disposed.</summary>
sealed class TempFolder(string path) : IDisposable
{
    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, so the pools are closed first;
        // otherwise the delete can hit a locked file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An IOException is swallowed, so disposal never fails a test. A folder that still cannot
        // be removed is left behind.
        try { Directory.Delete(path, recursive: true); } catch (IOException) { }
    }
}
