using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WELVOLIA.Api;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Tests;

/// <summary>
/// The server in memory for tests: the program's own services, middleware and endpoint groups
/// (Program's wiring steps) without the licence gate, on SQLite in a temp folder with the demo
/// clinic seeded. Sign in with <see cref="SignInAsync"/>; reach the database with <see cref="DbAsync"/>.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public const string Password = "Test-Parola-1";
    public const string Admin = "yonetici@welvolia.example";
    public const string Vet = "hekim@welvolia.example";
    public const string Reception = "sekreter@welvolia.example";
    public const string Technician = "teknisyen@welvolia.example";

    public WebApplication App { get; }
    public IServiceProvider Services => App.Services;
    public string DataFolder { get; }
    /// <summary>The demo clinic.</summary>
    public Guid TenantId { get; private set; }

    private TestHost(WebApplication app, string folder) { App = app; DataFolder = folder; }

    /// <summary>Starts a fresh server; <paramref name="settings"/> adds or overrides configuration keys.</summary>
    public static async Task<TestHost> StartAsync(IDictionary<string, string?>? settings = null)
    {
        var folder = Path.Combine(Path.GetTempPath(), $"welvolia-test-{Guid.NewGuid():N}");
        var config = new Dictionary<string, string?>
        {
            ["Database:DataFolder"] = folder, ["Seed:Demo"] = "true", ["Seed:DefaultPassword"] = Password,
            ["Backup:AutoRun"] = "false", ["Messaging:AutoRun"] = "false", ["Iys:AutoRun"] = "false",
            ["Logging:LogLevel:Default"] = "Warning",
        };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) config[key] = value;

        // "environment" (e.g. Development) picks the host environment, as ASPNETCORE_ENVIRONMENT does.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = config.GetValueOrDefault("environment") });
        builder.Configuration.AddInMemoryCollection(config);
        builder.WebHost.UseTestServer();
        Program.AddServices(builder);
        var app = builder.Build();
        Program.UseBeforeLicense(app);
        Program.UseAfterLicense(app);
        Program.MapEndpoints(app);
        await Program.PrepareAsync(app);
        await app.StartAsync();

        var host = new TestHost(app, folder);
        using var scope = app.Services.CreateScope();
        host.TenantId = await scope.ServiceProvider.GetRequiredService<AppDbContext>().Tenants.IgnoreQueryFilters().Select(t => t.Id).FirstAsync();
        return host;
    }

    /// <summary>A client with no one signed in; it carries the X-Requested-With header every write needs.</summary>
    public HttpClient Client()
    {
        var client = App.GetTestClient();
        client.DefaultRequestHeaders.Add("X-Requested-With", "welvolia");
        return client;
    }

    /// <summary>Signs in through POST /api/v1/auth/login and returns a client carrying the session cookie.</summary>
    public async Task<HttpClient> SignInAsync(string email = Admin, string password = Password)
    {
        var client = Client();
        using var response = await client.PostAsJsonAsync("/api/v1/auth/login", new { email, password });
        response.EnsureSuccessStatusCode();
        var cookie = response.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("welvolia_token="));
        client.DefaultRequestHeaders.Add("Cookie", cookie.Split(';')[0]);
        return client;
    }

    /// <summary>Runs <paramref name="work"/> on a fresh DbContext scoped to the demo clinic.</summary>
    public async Task<T> DbAsync<T>(Func<AppDbContext, Task<T>> work)
    {
        using var scope = App.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<CurrentUser>().Override = TenantId;
        return await work(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataFolder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>One demo server shared by the tests of a class (each class gets its own).</summary>
public sealed class JobHost : IAsyncLifetime
{
    /// <summary>Time since the fixture was made (the server starts right after).</summary>
    public Stopwatch Started { get; } = Stopwatch.StartNew();
    public TestHost Host { get; private set; } = null!;
    public async Task InitializeAsync() => Host = await TestHost.StartAsync();
    public async Task DisposeAsync() => await Host.DisposeAsync();
}

static class JobJson
{
    public static async Task<JsonElement> Read(this HttpResponseMessage r)
    {
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode}: {await r.Content.ReadAsStringAsync()}");
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }
    public static async Task<string> Error(this HttpResponseMessage r, HttpStatusCode code)
    {
        Assert.Equal(code, r.StatusCode);
        return await r.Content.ReadAsStringAsync();
    }
}
