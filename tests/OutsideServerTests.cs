/*
 * Integration tests that start a local stub server for the messaging provider, a webhook, the
 * consent registry and Google Drive, then start a Development test host whose outside addresses
 * point into that stub. The fixture starts the stub first, since the host's settings need its URL.
 * It then starts the host and signs in one admin client that every test shares. Each test saves
 * its own provider settings through the API before using them. Results are checked from both
 * sides: what the host reports or stores, and what the stub recorded through its read endpoints.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Stubs;

namespace WELVOLIA.Tests;

/// <summary>The stand-in app (stubs/) on a loopback port and a test host (Development, so the test addresses count) pointed at it.</summary>
public sealed class OutsideServers : IAsyncLifetime
{
    /// <summary>
    /// The stub server is built and started before the host, because the host's messaging base URL
    /// is taken from its address.
    /// </summary>
    public WebApplication Stub { get; private set; } = null!;
    /// <summary>
    /// Filled from the stub's bound address after start, because the stub listens on port 0 and the
    /// port is only known once it is running.
    /// </summary>
    public string StubUrl { get; private set; } = "";
    public TestHost Host { get; private set; } = null!;
    public HttpClient Admin { get; private set; } = null!;
    /// <summary>
    /// Redirects are not followed, so the Drive consent step can assert the Redirect status and
    /// read its Location header itself.
    /// </summary>
    public HttpClient Plain { get; } = new(new HttpClientHandler { AllowAutoRedirect = false });

    public async Task InitializeAsync()
    {
        // Port 0 on loopback lets the OS pick a free port, so parallel runs do not collide;
        // Warning level keeps the stub's request logs out of test output.
        Stub = StubApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await Stub.StartAsync();
        StubUrl = Stub.Urls.First();
        // The shared host, and the admin client signed into it, serve every test in the class, so
        // settings saved by one test remain until another test overwrites them.
        Host = await StartHostAsync();
        Admin = await Host.SignInAsync();
    }

    /// <summary>
    /// Builds a fresh host with the same outside addresses; the Drive round-trip test uses it to
    /// get a host of its own.
    /// </summary>
    public Task<TestHost> StartHostAsync() => TestHost.StartAsync(new Dictionary<string, string?>
    {
        ["environment"] = "Development", ["Messaging:NetGSM:BaseUrl"] = StubUrl + "/netgsm",
    });

    /// <summary>
    /// Reads what the stub recorded, through the redirect-free client, as raw JSON so each test can
    /// check the fields it cares about.
    /// </summary>
    public async Task<JsonElement> StubGetAsync(string path) => await Plain.GetFromJsonAsync<JsonElement>(StubUrl + path);

    public async Task DisposeAsync()
    {
        // The host is disposed before the stub stops, so the host is not left calling a stub that
        // is already gone.
        await Host.DisposeAsync();
        await Stub.StopAsync();
        await Stub.DisposeAsync();
    }
}

public class OutsideServerTests(OutsideServers outside) : IClassFixture<OutsideServers>
{
    /// <summary>
    /// Awaits the request, then passes the response to Read, so each call site stays one
    /// expression.
    /// </summary>
    static async Task<JsonElement> Json(Task<HttpResponseMessage> call) => await (await call).Read();

    /// <summary>
    /// The same username is saved each time; only the password differs, and the stub's answer
    /// depends on it (see the wrong-password test).
    /// </summary>
    Task<JsonElement> SaveNetGsmAsync(string password) => Json(outside.Admin.PutAsJsonAsync("/api/v1/messaging/config", new
    {
        provider = "NetGSM", username = "welvolia", password, sender = "WELVOLIA", sandbox = false,
    }));

    [Fact]
    public async Task NetGsm_config_test_and_message_run_send_through_the_stand_in()
    {
        await SaveNetGsmAsync("deneme-sifre");
        // Without a phone number the test endpoint only checks the credentials and reports ok;
        // with one it also sends a message and reports delivered.
        var check = await Json(outside.Admin.PostAsJsonAsync("/api/v1/messaging/config/test", new { phone = (string?)null }));
        Assert.True(check.GetProperty("ok").GetBoolean(), check.ToString());

        // The spaced local number is expected to reach the stub as +905324001001, as the check on
        // held messages below confirms.
        var test = await Json(outside.Admin.PostAsJsonAsync("/api/v1/messaging/config/test", new { phone = "0532 400 10 01" }));
        Assert.True(test.GetProperty("delivered").GetBoolean(), test.ToString());

        // The queued message is written directly to the database with an already normalised phone
        // number, so the run endpoint has something to send besides the test message.
        var queued = await outside.Host.DbAsync(async db =>
        {
            var m = new OutboundMessage { Phone = "905324001002", Body = "Kuyruktaki ileti", RecipientName = "Deneme" };
            db.Messages.Add(m);
            await db.SaveChangesAsync();
            return m.Id;
        });
        var run = await Json(outside.Admin.PostAsync("/api/v1/messages/run", null));
        Assert.True(run.GetProperty("sent").GetInt32() >= 1, run.ToString());
        // After the run the queued row's status must read as sent, showing the host recorded the
        // stub's success.
        Assert.Equal("Gönderildi", await outside.Host.DbAsync(db => db.Messages.Where(m => m.Id == queued).Select(m => m.Status).FirstAsync()));

        var held = (await outside.StubGetAsync("/netgsm/messages")).EnumerateArray().ToList();
        // Contains is used for the test message because the host wraps the words in its own text.
        Assert.Contains(held, m => m.GetProperty("no").GetString() == "+905324001001" && m.GetProperty("msg").GetString()!.Contains("deneme iletisi"));
        Assert.Contains(held, m => m.GetProperty("no").GetString() == "+905324001002" && m.GetProperty("msg").GetString() == "Kuyruktaki ileti");
    }

    [Fact]
    public async Task Wrong_NetGsm_password_reaches_the_user_as_the_code_words_it()
    {
        await SaveNetGsmAsync("yanlis-sifre");
        var check = await Json(outside.Admin.PostAsJsonAsync("/api/v1/messaging/config/test", new { phone = (string?)null }));
        Assert.False(check.GetProperty("ok").GetBoolean());
        // The credential failure from the stub must reach the user as this exact localised
        // sentence, not as a raw provider code.
        Assert.Equal("NetGSM kullanıcı adı ya da şifresi hatalı.", check.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Webhook_sender_posts_the_message_to_the_clinic_url()
    {
        // Switching the provider to Webhook replaces the configuration saved by the other tests;
        // the URL points at the stub's webhook collector.
        await Json(outside.Admin.PutAsJsonAsync("/api/v1/messaging/config", new
        {
            provider = "Webhook", url = outside.StubUrl + "/webhook", key = "kanca-anahtari",
        }));
        var test = await Json(outside.Admin.PostAsJsonAsync("/api/v1/messaging/config/test", new { phone = "0532 400 20 01" }));
        Assert.True(test.GetProperty("delivered").GetBoolean(), test.ToString());

        var held = (await outside.StubGetAsync("/webhook")).EnumerateArray().ToList();
        // The webhook payload carries the phone number without a leading plus, together with the
        // saved key and the message kind.
        Assert.Contains(held, m => m.GetProperty("phone").GetString() == "905324002001"
            && m.GetProperty("key").GetString() == "kanca-anahtari" && m.GetProperty("kind").GetString() == "sms");
    }

    /// <summary>
    /// The codes 700001 and 700002 reappear in the stub's consent paths below, so the stub keys its
    /// records by these two values.
    /// </summary>
    Task<JsonElement> SaveIysAsync(string password) => Json(outside.Admin.PutAsJsonAsync("/api/v1/iys/config", new
    {
        enabled = true, sandbox = true, iysCode = 700001, brandCode = 700002, username = "welvolia", password,
        testBaseUrl = outside.StubUrl + "/iys",
    }));

    [Fact]
    public async Task Iys_verify_and_sync_push_a_consent_and_apply_a_registry_change()
    {
        await SaveIysAsync("iys-sifre");
        var verify = await Json(outside.Admin.PostAsync("/api/v1/iys/test", null));
        Assert.True(verify.GetProperty("ok").GetBoolean(), verify.ToString());

        // Both owners are saved with messaging consent; the first should be pushed to the registry
        // and the second withdrawn through a registry-side change.
        var (pushed, withdrawn) = await outside.Host.DbAsync(async db =>
        {
            var a = new Owner { FullName = "İzin Veren", Phone = "0532 400 30 01", MessagingConsent = true };
            var b = new Owner { FullName = "İzni Geri Alan", Phone = "0532 400 30 02", MessagingConsent = true };
            db.Owners.AddRange(a, b);
            await db.SaveChangesAsync();
            return (a.Id, b.Id);
        });
        // A rejection is posted straight to the stub for the second owner's number, simulating a
        // withdrawal made on the registry side before the host syncs.
        await Json(outside.Plain.PostAsJsonAsync(outside.StubUrl + "/iys/sps/700001/brands/700002/consents/changes",
            new { recipient = "+905324003002", type = "MESAJ", status = "RET" }));

        // One sync both pushes pending consents and pulls registry changes. The counts checked
        // next come from that single call.
        var sync = await Json(outside.Admin.PostAsync("/api/v1/iys/sync", null));
        // Registering the owners with messaging consent queued them for the registry.
        Assert.True(sync.GetProperty("sent").GetInt32() >= 2);
        Assert.Equal(1, sync.GetProperty("prepared").GetInt32());
        Assert.True(sync.GetProperty("message").ValueKind == JsonValueKind.Null, sync.ToString());

        // The stub's consent list shows the first owner's number with an approval, proving the
        // push reached it.
        var consents = (await outside.StubGetAsync("/iys/sps/700001/brands/700002/consents")).EnumerateArray().ToList();
        Assert.Contains(consents, c => c.GetProperty("recipient").GetString() == "+905324003001" && c.GetProperty("status").GetString() == "ONAY");
        await outside.Host.DbAsync(async db =>
        {
            // The pulled rejection turned the second owner's messaging consent off in the host's
            // database.
            Assert.False((await db.Owners.FirstAsync(o => o.Id == withdrawn)).MessagingConsent);
            var sent = await db.IysSubmissions.FirstAsync(s => s.OwnerId == pushed);
            Assert.Equal(IysState.Sent, sent.State);
            Assert.NotNull(sent.TransactionId);
            var config = await db.IysConfigs.FirstAsync();
            Assert.NotNull(config.LastSyncAtUtc);
            // The pull cursor is stored as the registry's value for the last change seen; after
            // one change it reads "1".
            Assert.Equal("1", config.PullAfter);
            return 0;
        });

        // The cursor moved past the change, so the next turn pulls nothing again.
        Assert.Equal(0, (await Json(outside.Admin.PostAsync("/api/v1/iys/sync", null))).GetProperty("pulled").GetInt32());
    }

    [Fact]
    public async Task Iys_refusals_reach_the_user()
    {
        // The wrong password is saved first so the verify call fails; the correct one is saved
        // again before the sync part.
        await SaveIysAsync("yanlis");
        var verify = await Json(outside.Admin.PostAsync("/api/v1/iys/test", null));
        Assert.False(verify.GetProperty("ok").GetBoolean());
        Assert.Equal("İYS kullanıcı adı ya da şifresi hatalı.", verify.GetProperty("message").GetString());

        // A record the registry will not take is kept as failed, with the registry's reason.
        await SaveIysAsync("iys-sifre");
        var id = await outside.Host.DbAsync(async db =>
        {
            // The recipient is too short to be a valid number, so the stub refuses it, and the
            // host must keep the row as failed rather than retry it silently.
            var s = new IysSubmission { OwnerName = "Hatalı Numara", Recipient = "+90212555", ConsentAtUtc = DateTime.UtcNow };
            db.IysSubmissions.Add(s);
            await db.SaveChangesAsync();
            return s.Id;
        });
        var sync = await Json(outside.Admin.PostAsync("/api/v1/iys/sync", null));
        Assert.True(sync.GetProperty("failed").GetInt32() >= 1, sync.ToString());
        var failed = await outside.Host.DbAsync(db => db.IysSubmissions.FirstAsync(s => s.Id == id));
        Assert.Equal(IysState.Failed, failed.State);
        // The error text combines a localised prefix with the refused recipient, so a user can see
        // which number was rejected.
        Assert.Equal("Alıcı geçersiz: +90212555", failed.Error);
    }

    /// <summary>Saves the OAuth client and the test address, starts the connection and follows the consent back to the callback page.</summary>
    async Task<string> ConnectDriveAsync(TestHost host, HttpClient admin, string secret)
    {
        // The client secret decides the stub's answer: the round-trip test passes one the stub
        // accepts, while the error test passes one it rejects with invalid_client.
        await Json(admin.PutAsJsonAsync("/api/v1/backups/drive/settings", new
        {
            clientId = "welvolia-deneme.apps.googleusercontent.com", clientSecret = secret, auto = false, keep = 7,
            testBaseUrl = outside.StubUrl + "/google",
        }));
        // With returnTo set to null the connect call returns the consent URL on the stub, which
        // answers with a redirect back to the host's callback.
        var url = (await Json(admin.PostAsJsonAsync("/api/v1/backups/drive/connect", new { returnTo = (string?)null }))).GetProperty("url").GetString()!;
        using var consent = await outside.Plain.GetAsync(url);
        Assert.Equal(HttpStatusCode.Redirect, consent.StatusCode);
        // Only the path and query of the redirect are used, so the callback hits the given host
        // through its own client; the page is HTML-decoded so the localised text can be matched.
        return WebUtility.HtmlDecode(await host.Client().GetStringAsync(consent.Headers.Location!.PathAndQuery));
    }

    [Fact]
    public async Task Drive_connect_sync_list_and_restore_move_a_backup_there_and_back()
    {
        // A separate host is started, so the restore acts on its own data rather than on the
        // shared host the other tests use.
        await using var host = await outside.StartHostAsync();
        var admin = await host.SignInAsync();
        // Takes a local backup first, so the Drive sync has exactly one file to upload and its
        // name can be matched later.
        var backup = (await Json(admin.PostAsync("/api/v1/backups", null))).GetProperty("file").GetProperty("name").GetString();

        var page = await ConnectDriveAsync(host, admin, "google-gizli");
        Assert.Contains("yedek@welvolia.example bağlandı", page);

        var sync = await Json(admin.PostAsync("/api/v1/backups/drive/sync", null));
        Assert.True(sync.GetProperty("uploaded").GetInt32() == 1, sync.ToString());
        var drive = await Json(admin.GetAsync("/api/v1/backups/drive"));
        Assert.True(drive.GetProperty("connected").GetBoolean());
        var file = drive.GetProperty("files").EnumerateArray().Single();
        Assert.Equal(backup, file.GetProperty("name").GetString());

        // A change made after the backup is gone once the backup comes back from Drive.
        await host.DbAsync(async db => { db.Owners.Add(new Owner { FullName = "Yedekten Sonra", Phone = "05324004001" }); return await db.SaveChangesAsync(); });
        // The restore needs the confirmation word; the response names the restored file and a
        // safety backup taken before the data was replaced.
        var restore = await Json(admin.PostAsJsonAsync("/api/v1/backups/drive/restore", new { fileId = file.GetProperty("id").GetString(), confirm = "EVET" }));
        Assert.Equal(backup, restore.GetProperty("restored").GetString());
        Assert.NotNull(restore.GetProperty("safetyBackup").GetString());
        // The owner added after the backup is gone, proving the database really came back from the
        // Drive copy.
        Assert.False(await host.DbAsync(db => db.Owners.AnyAsync(o => o.FullName == "Yedekten Sonra")));
    }

    [Fact]
    public async Task Drive_error_reaches_the_user_as_the_code_words_it()
    {
        // The shared host is used here; the failed connection leaves the 401 from the stub on the
        // callback page, in the host's own wording.
        var page = await ConnectDriveAsync(outside.Host, outside.Admin, "yanlis-gizli");
        Assert.Contains("Google Drive bağlanmadı", page);
        Assert.Contains("Google Drive isteği başarısız (401: invalid_client).", page);
    }
}
