/*
 * Maps the minimal-API routes for sign-in, remembered devices, administrator password recovery and
 * logout, plus the user, clinic, settings, metadata and audit routes, onto a route group. The
 * sign-in routes query with IgnoreQueryFilters because no tenant is known yet, then set
 * CurrentUser.Override to the tenant of the row they found before saving anything. Password login
 * and device login both end in SignInAsync, which clears the lockout state, writes a "Giriş" audit
 * entry, saves, and sets the welvolia_token cookie. Device tokens are random 32-byte values that
 * go to the client only once and are stored only as a SHA-256 hex hash. RevokeDevicesAsync marks a
 * user's live devices as revoked and leaves saving to its caller.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using WELVOLIA.Infrastructure;
using WELVOLIA.Domain.Entities;

namespace WELVOLIA.Api.Endpoints;

public static class PlatformEndpoints
{
    /// <summary>
    /// A single shared hasher is used everywhere. Identity's hash format carries its own salt, so
    /// hashes made here verify with the same instance later.
    /// </summary>
    private static readonly PasswordHasher<AppUser> Hasher = new();
    /// <summary>
    /// Used with MaxFailedLogins for both login and recovery: five failures bring a 15-minute
    /// block, and the counter goes back to zero when the block is set.
    /// </summary>
    private static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);
    private const int MaxFailedLogins = 5;
    /// <summary>
    /// Minimum length for passwords set through the users routes. The recovery route checks its own
    /// minimum of 8 instead.
    /// </summary>
    public const int MinPassword = 6;

    /// <summary>
    /// When UserId is set, the user picked from /auth/users is looked up by id and Email is not
    /// used. Remember asks for a device token, and DeviceName is trimmed and cut to 60 characters.
    /// </summary>
    public sealed record LoginRequest(string Email, string Password, Guid? UserId = null, bool Remember = false, string? DeviceName = null);
    public sealed record DeviceRequest(string Token);
    public sealed record RecoverRequest(string Key, string Password);
    /// <summary>
    /// Shared by create and patch. On patch, a null or blank field leaves that value unchanged.
    /// </summary>
    public sealed record UserRequest(string Email, string DisplayName, string Role, string? Password, bool? IsActive);
    public sealed record ClinicRequest(string Name, string Phone, string Email, string Address);
    public sealed record SettingsRequest(Dictionary<string, string> Values);

    public static void MapAuth(this RouteGroupBuilder api)
    {
        api.MapGet("/auth/users", async (AppDbContext db, IConfiguration configuration) =>
        {
            // Returns an empty list when Auth:ListUsers is false (it defaults to true) or when the
            // database holds anything other than exactly one tenant. Users from different tenants
            // are therefore never listed together.
            if (!configuration.GetValue("Auth:ListUsers", defaultValue: true)
                || await db.Tenants.IgnoreQueryFilters().CountAsync() != 1)
                return Results.Ok(new { users = Array.Empty<object>() });
            // Filters are ignored because the caller is not signed in yet. Only active,
            // non-archived users are returned, sorted by display name.
            var users = await db.Users.IgnoreQueryFilters()
                .Where(u => u.IsActive && !u.IsArchived)
                .OrderBy(u => u.DisplayName)
                .Select(u => new { u.Id, name = u.DisplayName, u.Initials, u.Role })
                .ToListAsync();
            return Results.Ok(new { users });
        });

        api.MapPost("/auth/login", async (LoginRequest req, AppDbContext db, TokenService tokens, CurrentUser current, HttpContext http) =>
        {
            // The message depends on how the user was chosen: with an email, either field may be
            // wrong; with a picked user, only the password can be.
            var failure = req.UserId is null ? "E-posta veya şifre hatalı." : "Şifre hatalı.";
            var email = (req.Email ?? "").Trim().ToLowerInvariant();
            // The email is trimmed and lower-cased, which matches how POST /users stores it.
            var user = req.UserId is { } id
                ? await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == id && !u.IsArchived)
                : await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Email == email && !u.IsArchived);
            if (user is null)
                return Results.Problem(failure, statusCode: StatusCodes.Status401Unauthorized);
            // Kiracı, kullanıcının kendi satırından bilinir
            current.Override = user.TenantId;
            // The lock is checked before the password. During a lockout, even a correct password
            // gets 423 and no attempt is counted.
            if (user.LockedUntilUtc is { } lockedUntil && lockedUntil > DateTime.UtcNow)
                return Results.Problem("Çok fazla hatalı deneme. Hesap geçici olarak kilitlendi; 15 dakika sonra tekrar deneyin.", statusCode: 423);
            // Inactive accounts are refused before the password is verified, so wrong passwords on
            // them are never counted.
            if (!user.IsActive)
                return Results.Problem("Bu hesap pasif. Yöneticinize başvurun.", statusCode: StatusCodes.Status403Forbidden);

            // A null password is verified as an empty string. Only Failed is treated as rejection,
            // so SuccessRehashNeeded counts as a success.
            if (Hasher.VerifyHashedPassword(user, user.PasswordHash, req.Password ?? "") == PasswordVerificationResult.Failed)
            {
                user.FailedLogins++;
                // Worked example: the fourth failure leaves FailedLogins at 4. The fifth reaches
                // 5, sets LockedUntilUtc to now plus 15 minutes, and resets the counter to 0.
                if (user.FailedLogins >= MaxFailedLogins)
                {
                    user.LockedUntilUtc = DateTime.UtcNow.Add(Lockout);
                    user.FailedLogins = 0;
                }
                // The counter and lock are saved even though the request fails.
                await db.SaveChangesAsync();
                return Results.Problem(failure, statusCode: StatusCodes.Status401Unauthorized);
            }

            string? deviceToken = null;
            if (req.Remember)
            {
                // The raw token is returned only in this response. The TrustedDevice row added
                // below is stored by the save inside SignInAsync.
                deviceToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                var deviceName = (req.DeviceName ?? "").Trim();
                db.TrustedDevices.Add(new TrustedDevice
                {
                    TenantId = user.TenantId, UserId = user.Id,
                    TokenHash = HashToken(deviceToken),
                    DeviceName = deviceName.Length > 60 ? deviceName[..60] : deviceName
                });
            }
            return await SignInAsync(user, req.Remember ? "Oturum açıldı; bu bilgisayar hatırlanacak" : "Oturum açıldı", deviceToken, db, tokens, http);
        });

        // Hatırlanan bilgisayar: tarayıcıda saklanan bir gizli bilgiyle açılan oturum
        api.MapPost("/auth/device", async (DeviceRequest req, AppDbContext db, TokenService tokens, CurrentUser current, HttpContext http) =>
        {
            // Empty tokens and tokens over 200 characters are rejected before hashing, with the
            // same message as an unknown token.
            if (string.IsNullOrWhiteSpace(req.Token) || req.Token.Length > 200)
                return Results.Problem("Bu bilgisayar artık hatırlanmıyor. Şifrenizle giriş yapın.", statusCode: 401);
            var hash = HashToken(req.Token);
            var device = await db.TrustedDevices.IgnoreQueryFilters()
                .FirstOrDefaultAsync(d => d.TokenHash == hash && d.RevokedUtc == null && !d.IsArchived);
            if (device == null)
                return Results.Problem("Bu bilgisayar artık hatırlanmıyor. Şifrenizle giriş yapın.", statusCode: 401);
            var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == device.UserId && !u.IsArchived);
            // A missing user gets 401 with the unknown-device message. An inactive user gets 403.
            if (user == null || !user.IsActive)
                return Results.Problem(user == null ? "Bu bilgisayar artık hatırlanmıyor. Şifrenizle giriş yapın."
                                                    : "Bu hesap pasif. Yöneticinize başvurun.", statusCode: user == null ? 401 : 403);
            current.Override = user.TenantId;
            // LastUsedUtc is written by the save in SignInAsync. A null device token is passed, so
            // no new token is issued and the client keeps its existing one.
            device.LastUsedUtc = DateTime.UtcNow;
            return await SignInAsync(user, $"Oturum açıldı (hatırlanan bilgisayar{(device.DeviceName.Length > 0 ? $": {device.DeviceName}" : "")})", null, db, tokens, http);
        });

        // Bu bilgisayar unutulduğunda sunucudaki parmak izi de iptal edilir
        api.MapPost("/auth/device/forget", async (DeviceRequest req, AppDbContext db, CurrentUser current) =>
        {
            // The route answers 204 in every case, including bad, unknown and already-revoked
            // tokens.
            if (string.IsNullOrWhiteSpace(req.Token) || req.Token.Length > 200)
                return Results.NoContent();
            var hash = HashToken(req.Token);
            // Unlike /auth/device, this lookup does not exclude archived devices.
            var device = await db.TrustedDevices.IgnoreQueryFilters().FirstOrDefaultAsync(d => d.TokenHash == hash && d.RevokedUtc == null);
            if (device == null) return Results.NoContent();
            current.Override = device.TenantId;
            device.RevokedUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.NoContent();
        });

        // Yönetici şifresini sıfırla: istek verinin durduğu bilgisayardan (127.0.0.1) gelmeli
        // ve bu kurulumun lisans anahtarı bilinmeli.
        api.MapPost("/auth/recover", async (RecoverRequest req, HttpContext http, LicenseService license, AppDbContext db, CurrentUser current) =>
        {
            // Only loopback addresses pass. A request with no remote address is refused as well.
            if (http.Connection.RemoteIpAddress is not { } ip || !IPAddress.IsLoopback(ip))
                return Results.Problem("Yönetici şifresi yalnızca ana bilgisayardan (verilerin durduğu bilgisayar) sıfırlanır.", statusCode: StatusCodes.Status403Forbidden);
            // The block time and failure count are static fields. They are shared by all requests
            // and not stored in the database, so they reset when the process restarts.
            if (_recoverBlockedUntilUtc > DateTime.UtcNow)
                return Results.Problem("Çok fazla hatalı deneme. 15 dakika sonra tekrar deneyin.", statusCode: 423);
            var stored = license.StoredKey;
            if (stored == null || stored.Length == 0)
                return AuthExtensions.Bad("Bu kurulumda kayıtlı lisans anahtarı yok; şifre bu yolla sıfırlanamaz.");
            var key = WELVOLIA.Licensing.LicenseServer.NormalizeKey(req.Key);
            // Compares the UTF-8 bytes of both keys with FixedTimeEquals, which returns false when
            // the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(stored)))
            {
                // Counts failures the same way as login: the fifth mismatch blocks recovery for 15
                // minutes and resets the counter.
                if (++_recoverFailures >= MaxFailedLogins) { _recoverBlockedUntilUtc = DateTime.UtcNow.Add(Lockout); _recoverFailures = 0; }
                return Results.Problem("Lisans anahtarı bu kurulumun anahtarıyla eşleşmiyor.", statusCode: StatusCodes.Status401Unauthorized);
            }
            // The length of the new password is checked only after the key has matched.
            if ((req.Password ?? "").Length < 8) return AuthExtensions.Bad("Yeni şifre en az 8 karakter olmalı.");
            // Resets the earliest-created active, non-archived "Yönetici" user, searching across
            // all tenants.
            var admin = await db.Users.IgnoreQueryFilters().Where(u => u.Role == "Yönetici" && u.IsActive && !u.IsArchived)
                .OrderBy(u => u.CreatedAtUtc).FirstOrDefaultAsync();
            if (admin == null) return AuthExtensions.Bad("Etkin bir yönetici hesabı bulunamadı.");
            current.Override = admin.TenantId;
            // A successful key match clears the recovery failure counter.
            _recoverFailures = 0;
            admin.PasswordHash = Hasher.HashPassword(admin, req.Password!);
            admin.FailedLogins = 0; admin.LockedUntilUtc = null;
            // Şifre değişince cihaz tokenleri de düşürülür: çalan bir token sessizce yaşamaya devam edemesin.
            await RevokeDevicesAsync(db, admin.Id);
            // TenantId and the user fields are set explicitly because no signed-in user exists on
            // this route.
            db.Audit.Add(new AuditEntry { TenantId = admin.TenantId, UserId = admin.Id, UserName = admin.DisplayName,
                Action = "Güncelleme", EntityType = "Kullanıcı", EntityId = admin.Id.ToString(),
                Summary = "Yönetici şifresi lisans anahtarıyla sıfırlandı" });
            // One save stores the new hash, the cleared lockout, the revoked devices and the audit
            // entry together.
            await db.SaveChangesAsync();
            return Results.Ok(new { admin.Id, name = admin.DisplayName });
        });

        api.MapPost("/auth/logout", (HttpContext http) =>
        {
            // Path "/" has to match the path the cookie was set with, or the browser keeps it.
            // Trusted devices are not revoked here.
            http.Response.Cookies.Delete("welvolia_token", new CookieOptions { Path = "/" });
            return Results.NoContent();
        });
    }

    public static void MapPlatform(this RouteGroupBuilder api)
    {
        // -------- Kullanıcı --------
        api.MapGet("/users/me", async (AppDbContext db, ICurrentUser current) =>
        {
            // Query filters apply here. A user who has been deactivated gets 401 even while
            // holding a valid cookie.
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == current.UserId && u.IsActive);
            if (user is null) return Results.Unauthorized();
            // The branch name is empty when BranchId matches no branch.
            var branch = await db.Branches.Where(b => b.Id == user.BranchId).Select(b => b.Name).FirstOrDefaultAsync() ?? "";
            return Results.Ok(Me(user, branch));
        });

        api.MapGet("/meta", async (AppDbContext db) =>
        {
            // The vet list includes "Yönetici" users as well as "Hekim".
            var vets = await db.Users.Where(u => u.IsActive && (u.Role == "Hekim" || u.Role == "Yönetici"))
                .Select(u => new { u.Id, name = u.DisplayName, u.Initials })
                .ToListAsync();
            var services = await db.Products.Where(p => p.IsService).OrderBy(p => p.Name)
                .Select(p => new { p.Id, p.Name, price = p.SalePrice })
                .ToListAsync();
            var protocols = await db.VaccineProtocols.Where(p => !p.IsArchived).OrderBy(p => p.Species).ThenBy(p => p.VaccineName)
                .Select(p => new { p.Species, p.VaccineName, p.RepeatDays })
                .ToListAsync();
            // Species, types, resources and payment methods are fixed in code. Vets, services and
            // protocols come from the database.
            return Results.Ok(new
            {
                species = new[] { "Kedi", "Köpek", "Büyükbaş", "Küçükbaş", "Kuş", "Diğer" },
                appointmentTypes = new[] { "Muayene", "Aşı", "Kontrol", "Operasyon", "Saha", "Laboratuvar" },
                appointmentStatuses = AppointmentStatus.All,
                resources = new[] { "Muayene 1", "Muayene 2", "Cerrahi & Saha" },
                roles = Roles.All,
                paymentMethods = new[] { "Nakit", "Kart", "Havale", "Açık hesap" },
                vets, services, protocols,
            });
        });

        api.MapGet("/users", async (AppDbContext db) =>
        {
            // Inactive users are included, along with their last login time.
            var users = await db.Users.OrderBy(u => u.DisplayName)
                .Select(u => new { u.Id, name = u.DisplayName, u.Initials, u.Email,
                    u.Role, u.IsActive, u.LastLoginUtc })
                .ToListAsync();
            return Results.Ok(users);
        }).Requires("users.manage");

        api.MapPost("/users", async (UserRequest req, AppDbContext db, ICurrentUser current) =>
        {
            var email = (req.Email ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(req.DisplayName)) return AuthExtensions.Bad("Kullanıcının adını yazın.");
            // A blank email is allowed. The placeholder is "kullanici-" (10 characters) plus the
            // first 8 hex digits of a new GUID, cut at 18 characters, then "@klinik.local".
            if (email.Length == 0) email = $"kullanici-{Guid.NewGuid():N}"[..18] + "@klinik.local";
            else if (!email.Contains('@') || email.Contains(' ')) return AuthExtensions.Bad("E-posta adresi geçerli değil (boş bırakabilirsiniz).");
            if (!Roles.All.Contains(req.Role)) return AuthExtensions.Bad("Geçersiz rol.");
            if ((req.Password ?? "").Length < MinPassword) return AuthExtensions.Bad($"Şifre en az {MinPassword} karakter olmalı.");
            // Uniqueness is checked across all tenants, ignoring query filters, so a placeholder
            // or real email cannot repeat anywhere.
            if (await db.Users.IgnoreQueryFilters().AnyAsync(u => u.Email == email))
                return AuthExtensions.Conflict("Bu e-posta ile bir kullanıcı zaten var.");
            // BranchId falls back to Guid.Empty when the caller has no branch.
            var user = new AppUser { BranchId = current.BranchId ?? Guid.Empty, Email = email, DisplayName = req.DisplayName.Trim(),
                Initials = InitialsOf(req.DisplayName), Role = req.Role };
            user.PasswordHash = Hasher.HashPassword(user, req.Password!);
            db.Users.Add(user);
            // The log entry is queued and committed by the same save as the new user.
            db.Log("Ekleme", "Kullanıcı", user.Id, $"{user.DisplayName} ({user.Role}) eklendi");
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/users/{user.Id}", new { user.Id });
        }).Requires("users.manage");

        api.MapPatch("/users/{id:guid}", async (Guid id, UserRequest req, AppDbContext db, ICurrentUser current) =>
        {
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id);
            if (user is null) return AuthExtensions.Missing("Kullanıcı");
            // An admin cannot deactivate their own account. Any early return after this point
            // skips SaveChangesAsync, so changes already made to the tracked user are discarded.
            if (req.IsActive == false && id == current.UserId)
                return AuthExtensions.Bad("Kendi hesabınızı pasif yapamazsınız.");
            if (!string.IsNullOrWhiteSpace(req.DisplayName)) { user.DisplayName = req.DisplayName.Trim(); user.Initials = InitialsOf(user.DisplayName); }
            if (!string.IsNullOrWhiteSpace(req.Role))
            {
                if (!Roles.All.Contains(req.Role)) return AuthExtensions.Bad("Geçersiz rol.");
                // An admin cannot demote themselves. Only the "Yönetici" role is allowed when
                // editing one's own account.
                if (id == current.UserId && req.Role != "Yönetici") return AuthExtensions.Bad("Kendi yönetici rolünüzü kaldıramazsınız.");
                user.Role = req.Role;
            }
            if (req.IsActive is { } active) user.IsActive = active;
            // A null or empty password means the password is left unchanged.
            var passwordChanged = !string.IsNullOrEmpty(req.Password);
            if (passwordChanged)
            {
                if (req.Password!.Length < MinPassword) return AuthExtensions.Bad($"Şifre en az {MinPassword} karakter olmalı.");
                user.PasswordHash = Hasher.HashPassword(user, req.Password);
                // A new password also clears any lockout.
                user.FailedLogins = 0; user.LockedUntilUtc = null;
            }
            // Pasife alma / şifre sıfırlama: o kişinin hatırlanan bilgisayarları düşsün
            if (passwordChanged || req.IsActive == false)
                await RevokeDevicesAsync(db, user.Id);
            db.Log("Güncelleme", "Kullanıcı", user.Id, $"{user.DisplayName}: rol {user.Role}, {(user.IsActive ? "etkin" : "pasif")}");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("users.manage");

        // -------- Klinik / ayarlar --------
        api.MapGet("/clinic", async (AppDbContext db, ICurrentUser current) =>
        {
            // FirstAsync throws when no tenant matches the caller's TenantId.
            var tenant = await db.Tenants.FirstAsync(t => t.Id == current.TenantId);
            // Returns the settings visible to the context as a key-to-value object.
            var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value);
            return Results.Ok(new { tenant.Name, tenant.Phone, tenant.Email, tenant.Address, settings });
        });

        api.MapPut("/clinic", async (ClinicRequest req, AppDbContext db, ICurrentUser current, LicenseService license) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name)) return AuthExtensions.Bad("Klinik adı boş olamaz.");
            var t = await db.Tenants.FirstAsync(t => t.Id == current.TenantId);
            // Lisans zorunluysa klinik adı lisanstaki şirket adı olur
            var tescilli = license.Status();
            // When the license is enforced and names a non-empty company, that company replaces
            // the requested name. Otherwise the trimmed request name is used. Null phone, email or
            // address become "".
            var adi = tescilli is { Enforced: true } && tescilli.Company is { Length: > 0 } sirket ? sirket : req.Name.Trim();
            (t.Name, t.Phone, t.Email, t.Address) = (adi, req.Phone?.Trim() ?? "", req.Email?.Trim() ?? "", req.Address?.Trim() ?? "");
            db.Log("Güncelleme", "Klinik", t.Id, "Klinik bilgileri güncellendi");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("settings.manage");

        api.MapPut("/clinic/settings", async (SettingsRequest req, AppDbContext db) =>
        {
            // All settings are loaded once so each incoming key is matched in memory.
            var existing = await db.Settings.ToListAsync();
            if (req.Values is null) return AuthExtensions.Bad("Kaydedilecek ayar yok.");
            foreach (var (key, value) in req.Values)
            {
                // Validation happens inside the loop. An invalid entry after valid ones returns
                // 400 before SaveChangesAsync, so none of them are stored.
                if (value is null) return AuthExtensions.Bad($"“{key}” ayarının değeri boş olamaz.");
                if (key.Length > 80 || value.Length > 2000) return AuthExtensions.Bad("Ayar değeri çok uzun.");
                // Unknown keys are added and changed values are updated. Keys not in the request
                // are kept as they are.
                var setting = existing.FirstOrDefault(s => s.Key == key);
                if (setting is null) db.Settings.Add(new ClinicSetting { Key = key, Value = value });
                else if (setting.Value != value) setting.Value = value;
            }
            // The count is the number of keys sent, including unchanged ones.
            db.Log("Güncelleme", "Ayarlar", "-", $"{req.Values.Count} ayar kaydedildi");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("settings.manage");

        api.MapGet("/audit", async (AppDbContext db, int? take) =>
        {
            // Returns newest entries first by Id. The take value is clamped: 1000 becomes 500, 0
            // becomes 1, and a missing value gives 100.
            var entries = await db.Audit.OrderByDescending(a => a.Id).Take(Math.Clamp(take ?? 100, 1, 500))
                .Select(a => new { a.Id, a.AtUtc, a.UserName, a.Action, a.EntityType, a.Summary })
                .ToListAsync();
            return Results.Ok(entries);
        }).Requires("audit.view");
    }

    /// <summary>
    /// Recovery failures counted since the last block or the last successful key match.
    /// </summary>
    private static int _recoverFailures;
    /// <summary>
    /// Recovery is refused while this is later than the current UTC time. The default value never
    /// blocks.
    /// </summary>
    private static DateTime _recoverBlockedUntilUtc;

    /// <summary>
    /// Same shape as the SignInAsync response, without deviceToken.
    /// </summary>
    private static object Me(WELVOLIA.Domain.Entities.AppUser u, string branch) => new
    {
        u.Id, name = u.DisplayName, u.Initials, u.Role,
        u.Email, branch, permissions = WELVOLIA.Domain.Entities.Permissions.For(u.Role),
    };

    /// <summary>
    /// Keeps the last two words that start with a letter. Example: "Ayşe Nur Kaya" gives "NK". A
    /// name with no such words gives "".
    /// </summary>
    private static string InitialsOf(string name) => string.Concat(
        name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => char.IsLetter(w[0])).TakeLast(2)
            .Select(w => char.ToUpperInvariant(w[0])));

    // Ham token hiçbir zaman saklanmaz: sızan bir veritabanı da cihaz tokenlerini sızdıramasın diye
    private static string HashToken(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Kullanıcının hatırlanan tüm bilgisayarlarını iptal eder (şifre değişiminde / pasife almada)</summary>
    private static async Task<int> RevokeDevicesAsync(WELVOLIA.Infrastructure.AppDbContext db, Guid userId)
    {
        // Only marks devices as revoked; the caller's SaveChangesAsync stores the change. Archived
        // devices are included too.
        var live = await db.TrustedDevices.IgnoreQueryFilters().Where(d => d.UserId == userId && d.RevokedUtc == null).ToListAsync();
        foreach (var d in live) d.RevokedUtc = DateTime.UtcNow;
        return live.Count;
    }

    /// <summary>Giriş / hatırlanan cihaz açılışı tek yerden: kimin açtığı ve nasıl açtığı denetim kaydına tek hatta düşsün</summary>
    private static async Task<IResult> SignInAsync(AppUser user, string how, string? deviceToken,
        AppDbContext db, TokenService tokens, HttpContext http)
    {
        // A successful sign-in clears the failure count and lock, and stamps the last login time.
        user.FailedLogins = 0; user.LockedUntilUtc = null; user.LastLoginUtc = DateTime.UtcNow;
        db.Audit.Add(new AuditEntry { TenantId = user.TenantId, UserId = user.Id, UserName = user.DisplayName,
            Action = "Giriş", EntityType = "Kullanıcı", EntityId = user.Id.ToString(), Summary = how });
        // Saves before the cookie is issued, so the audit entry, any new TrustedDevice and any
        // device LastUsedUtc are already stored.
        await db.SaveChangesAsync();
        http.Response.Cookies.Append("welvolia_token", tokens.Create(user), tokens.Cookie(http.Request));
        var branch = await db.Branches.Where(b => b.Id == user.BranchId).Select(b => b.Name).FirstOrDefaultAsync() ?? "";
        // deviceToken is null unless the client asked to be remembered on a password login.
        return Results.Ok(new { user.Id, name = user.DisplayName, user.Initials, user.Role,
            user.Email, branch, permissions = WELVOLIA.Domain.Entities.Permissions.For(user.Role), deviceToken });
    }
}
