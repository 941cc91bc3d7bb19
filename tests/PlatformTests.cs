/*
 * Integration tests that drive the clinic API over HTTP against one shared TestHost and check
 * status codes, cookies and JSON bodies. The JobHost fixture comes through xUnit's IClassFixture,
 * so every test in the class uses the same host and the same data. Each test starts from its own
 * client: either an anonymous Host.Client() or one from SignInAsync for a seeded account such as
 * TestHost.Admin, Vet or Reception. Accounts and audit lines written by one test stay in place for
 * the tests that follow.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;

namespace WELVOLIA.Tests;

/// <summary>Sign-in and out, admin recovery, profile and lists, staff accounts, clinic, audit, roles.</summary>
public class PlatformTests(JobHost fixture) : IClassFixture<JobHost>
{
    /// <summary>
    /// Each access goes back to the fixture, so every test reaches the same running app.
    /// </summary>
    private TestHost Host => fixture.Host;

    [Fact]
    public async Task Picker_sign_in_remembers_the_computer_until_it_is_forgotten_and_logout_drops_the_cookie()
    {
        var client = Host.Client();
        // The picker list is read without signing in, which shows the endpoint answers an
        // anonymous client.
        var users = (await client.GetFromJsonAsync<JsonElement>("/api/v1/auth/users")).GetProperty("users").EnumerateArray().ToList();
        Assert.DoesNotContain(users, u => u.GetProperty("role").GetString() == "Teknisyen");   // pasif hesap listelenmez
        var vetId = users.Single(u => u.GetProperty("role").GetString() == "Hekim").GetProperty("id").GetString();

        // Signing in with remember = true makes the response carry a deviceToken, which the rest
        // of the test trades in for a session.
        var login = await client.PostAsJsonAsync("/api/v1/auth/login", new { userId = vetId, password = TestHost.Password, remember = true, deviceName = "Muayene PC" });
        login.EnsureSuccessStatusCode();
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("deviceToken").GetString();

        // A second client with no session of its own proves the device token alone is enough to
        // get signed in.
        var remembered = Host.Client();
        var device = await remembered.PostAsJsonAsync("/api/v1/auth/device", new { token });
        Assert.Equal(HttpStatusCode.OK, device.StatusCode);
        // Only the name=value part of the welvolia_token Set-Cookie, up to the first ';', is
        // copied into a Cookie header for later requests.
        remembered.DefaultRequestHeaders.Add("Cookie", device.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("welvolia_token=")).Split(';')[0]);
        Assert.Equal(TestHost.Vet, (await remembered.GetFromJsonAsync<JsonElement>("/api/v1/users/me")).GetProperty("email").GetString());

        // Forgetting is done from the first client; afterwards a fresh client trading the same
        // token gets 401.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/v1/auth/device/forget", new { token })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Host.Client().PostAsJsonAsync("/api/v1/auth/device", new { token })).StatusCode);

        // The remembered client still holds its cookie after the device is forgotten, so logout
        // works and clears it with a 1970 expiry.
        var logout = await remembered.PostAsJsonAsync("/api/v1/auth/logout", new { });
        Assert.Equal(HttpStatusCode.NoContent, logout.StatusCode);
        Assert.Contains(logout.Headers.GetValues("Set-Cookie"), c => c.StartsWith("welvolia_token=;") && c.Contains("expires=Thu, 01 Jan 1970"));
    }

    [Fact]
    public async Task Admin_recovery_answers_only_on_the_host_and_needs_a_stored_licence_key()
    {
        // A plain test client is refused with 403, so recovery is held back before the key is even
        // checked.
        var remote = await Host.Client().PostAsJsonAsync("/api/v1/auth/recover", new { key = "NESTA-AAAA-BBBB-CCCC", password = "Yeni-Parola-9" });
        Assert.Equal(HttpStatusCode.Forbidden, remote.StatusCode);

        var server = Host.App.GetTestServer();
        // The handler sets RemoteIpAddress to loopback on each request, so the server sees this
        // client as the host machine itself.
        var host = new HttpClient(server.CreateHandler(ctx => ctx.Connection.RemoteIpAddress = IPAddress.Loopback)) { BaseAddress = server.BaseAddress };
        host.DefaultRequestHeaders.Add("X-Requested-With", "welvolia");
        var local = await host.PostAsJsonAsync("/api/v1/auth/recover", new { key = "NESTA-AAAA-BBBB-CCCC", password = "Yeni-Parola-9" });
        // Lisans etkinleştirilmemiş kurulumda anahtar yok: şifre bu yolla sıfırlanamaz.
        Assert.Equal(HttpStatusCode.BadRequest, local.StatusCode);
        // Checking the body text ties the 400 to the missing stored key rather than to some other
        // validation.
        Assert.Contains("lisans anahtarı yok", await local.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Reference_lists_name_the_vets_and_the_roles()
    {
        var client = await Host.SignInAsync(TestHost.Reception);
        var meta = await client.GetFromJsonAsync<JsonElement>("/api/v1/meta");

        var vets = meta.GetProperty("vets").EnumerateArray().Select(v => v.GetProperty("initials").GetString()).ToList();
        // Order() sorts the initials, so the check does not depend on the order the API returns
        // them in.
        Assert.Equal(["EA", "YK"], vets.Order());   // hekim ve yönetici; sekreter değil
        // The roles are compared in sequence, so their order in the meta response is part of what
        // the test expects.
        Assert.Equal(["Yönetici", "Hekim", "Sekreter", "Teknisyen"], meta.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
        Assert.Contains(meta.GetProperty("services").EnumerateArray(), s => s.GetProperty("name").GetString() == "Muayene");
    }

    [Fact]
    public async Task Admin_adds_changes_and_deactivates_a_staff_account()
    {
        var admin = await Host.SignInAsync(TestHost.Admin);
        var added = await admin.PostAsJsonAsync("/api/v1/users", new { email = "yeni@welvolia.example", displayName = "Ayla Nur Kaya", role = "Sekreter", password = "parola-7" });
        Assert.Equal(HttpStatusCode.Created, added.StatusCode);
        var id = (await added.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // This session is kept open so the test can later see it cut off by deactivation.
        var session = await Host.SignInAsync("yeni@welvolia.example", "parola-7");

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PatchAsJsonAsync($"/api/v1/users/{id}", new { role = "Hekim" })).StatusCode);
        var row = (await admin.GetFromJsonAsync<JsonElement>("/api/v1/users")).EnumerateArray().Single(u => u.GetProperty("id").GetString() == id);
        // After the role change the test expects the initials NK for "Ayla Nur Kaya" and the
        // account to be still active.
        Assert.Equal(("Hekim", "NK", true), (row.GetProperty("role").GetString(), row.GetProperty("initials").GetString(), row.GetProperty("isActive").GetBoolean()));

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PatchAsJsonAsync($"/api/v1/users/{id}", new { isActive = false })).StatusCode);
        // Açık oturum düşer, yeniden giriş reddedilir.
        Assert.Equal(HttpStatusCode.Unauthorized, (await session.GetAsync("/api/v1/users/me")).StatusCode);
        // This login uses email instead of userId; a deactivated account gets 403 here, not 401.
        var again = await Host.Client().PostAsJsonAsync("/api/v1/auth/login", new { email = "yeni@welvolia.example", password = "parola-7" });
        Assert.Equal(HttpStatusCode.Forbidden, again.StatusCode);
    }

    [Fact]
    public async Task Staff_rules_refuse_other_roles_duplicates_short_passwords_and_self_deactivation()
    {
        var reception = await Host.SignInAsync(TestHost.Reception);
        // Listing users, saving settings and reading the audit log all need a role above
        // reception, and each one answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.GetAsync("/api/v1/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.PutAsJsonAsync("/api/v1/clinic/settings", new { values = new Dictionary<string, string> { ["x"] = "1" } })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.GetAsync("/api/v1/audit")).StatusCode);

        var admin = await Host.SignInAsync(TestHost.Admin);
        // The email already belongs to the seeded vet, so creating the account gives 409.
        var duplicate = await admin.PostAsJsonAsync("/api/v1/users", new { email = TestHost.Vet, displayName = "İkinci Hekim", role = "Hekim", password = "parola-7" });
        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);
        // The password "12345" has five characters, and the request is rejected with 400.
        var shortPassword = await admin.PostAsJsonAsync("/api/v1/users", new { email = "", displayName = "Kısa Şifre", role = "Hekim", password = "12345" });
        Assert.Equal(HttpStatusCode.BadRequest, shortPassword.StatusCode);

        // The admin's own id is read from /users/me so the next two patches can target that
        // account.
        var me = (await admin.GetFromJsonAsync<JsonElement>("/api/v1/users/me")).GetProperty("id").GetString();
        // An admin can neither deactivate their own account nor change their own role; both
        // patches give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PatchAsJsonAsync($"/api/v1/users/{me}", new { isActive = false })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PatchAsJsonAsync($"/api/v1/users/{me}", new { role = "Hekim" })).StatusCode);
    }

    [Fact]
    public async Task Clinic_details_and_settings_are_saved_and_logged()
    {
        var admin = await Host.SignInAsync(TestHost.Admin);
        // The name is sent with spaces on both sides; the read back expects "Pati Kliniği" without
        // them.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/v1/clinic",
            new { name = " Pati Kliniği ", phone = "0212 555 00 00", email = "pati@welvolia.example", address = "Kadıköy" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/v1/clinic/settings",
            new { values = new Dictionary<string, string> { ["hours.mon"] = "09:00-18:00" } })).StatusCode);

        var clinic = await admin.GetFromJsonAsync<JsonElement>("/api/v1/clinic");
        Assert.Equal("Pati Kliniği", clinic.GetProperty("name").GetString());
        Assert.Equal("09:00-18:00", clinic.GetProperty("settings").GetProperty("hours.mon").GetString());

        // take=5 limits the page, and because other tests share the host the check only asks for
        // at most five lines.
        var audit = (await admin.GetFromJsonAsync<JsonElement>("/api/v1/audit?take=5")).EnumerateArray().ToList();
        Assert.True(audit.Count <= 5);
        Assert.Contains(audit, a => a.GetProperty("summary").GetString() == "Klinik bilgileri güncellendi");
        // The summary counts the saved keys, so one key gives "1 ayar kaydedildi".
        Assert.Contains(audit, a => a.GetProperty("summary").GetString() == "1 ayar kaydedildi");

        // A name made of only whitespace is rejected with 400.
        var blank = await admin.PutAsJsonAsync("/api/v1/clinic", new { name = " ", phone = "", email = "", address = "" });
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
    }
}
