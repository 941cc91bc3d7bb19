/*
 * Exposes the login/logout routes and the platform administration API: current profile, reference
 * metadata, staff management, clinic details, settings and the audit log. Login finds the account
 * across all tenants, then sets the request's tenant so later queries and the audit write stay
 * inside that clinic. A per-user failure counter and lock timestamp on the user row form the
 * lockout. Other routes run under the current tenant's filters and, where marked, require a named
 * permission; writes record a log entry in the same save as the change.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Api.Auth;
using WELVOLIA.Api.Security;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

public static class PlatformEndpoints
{
    // Şifre ve kilit politikası: denemeler kullanıcı başına sayılır — IP farketmez.
    private static readonly PasswordHasher<AppUser> Hasher = new();
    /// <summary>
    /// Five consecutive failures lock the account for the duration below, whatever address they
    /// come from.
    /// </summary>
    private const int MaxFailedLogins = 5;
    private static readonly TimeSpan Lockout = TimeSpan.FromMinutes(15);

    public sealed record LoginRequest(string Email, string Password);
    /// <summary>
    /// Shared by create and update; update treats blank strings and a null IsActive as "leave
    /// unchanged".
    /// </summary>
    public sealed record UserRequest(string Email, string DisplayName, string Role, string Password, bool? IsActive);
    public sealed record ClinicRequest(string Name, string Phone, string Email, string Address);
    public sealed record SettingsRequest(Dictionary<string, string> Values);

    /// <summary>
    /// Profile shape returned by both login and /users/me; the permission list is derived from the
    /// role, not stored on the user.
    /// </summary>
    private static object Me(AppUser u, string branch) =>
        new { u.Id, name = u.DisplayName, u.Initials, u.Role, u.Email, branch, permissions = Permissions.For(u.Role) };

    /// <summary>
    /// Takes the first letter of the last two words that start with a letter, upper-cased: "ali
    /// veli kaya" gives "VK", "2. Ayşe Yılmaz" gives "AY", and an empty name gives "".
    /// </summary>
    private static string InitialsOf(string name) =>
        string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetter(w[0]))
            .TakeLast(2)
            .Select(w => char.ToUpperInvariant(w[0])));

    public static void MapAuth(this RouteGroupBuilder api)
    {
        api.MapPost("/auth/login", async (LoginRequest req, AppDbContext db, TokenService tokens, CurrentUser current, HttpContext http) =>
        {
            // E-posta küresel olarak benzersiz: eşleşen hesabı bulduktan sonra istek kapsamı kullanıcının
            // kliniğine alınır ve ondan sonrası normal tenant filtreleriyle çalışır.
            var email = (req.Email ?? "").Trim().ToLowerInvariant();
            // Query filters are bypassed because the tenant is not yet known; archived accounts
            // are excluded by hand. An unknown email gets the same 401 text as a wrong password.
            var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Email == email && !u.IsArchived);
            if (user is null) return Results.Problem("E-posta veya şifre hatalı.", statusCode: 401);
            // Must come before the Branches lookup and the audit write so those run scoped to the
            // user's clinic.
            current.Override = user.TenantId;
            // The lock is checked before the password, so during a lock even the correct password
            // returns 423.
            if (user.LockedUntilUtc is { } until && until > DateTime.UtcNow)
                return Results.Problem("Çok fazla hatalı deneme. Hesap geçici olarak kilitlendi; 15 dakika sonra tekrar deneyin.", statusCode: 423);
            // An inactive account is refused without checking or counting the password.
            if (!user.IsActive) return Results.Problem("Bu hesap pasif. Yöneticinize başvurun.", statusCode: 403);
            if (Hasher.VerifyHashedPassword(user, user.PasswordHash, req.Password ?? "") == PasswordVerificationResult.Failed)
            {
                user.FailedLogins++;
                // Worked case: failures 1 to 4 only increment; the fifth sets the lock to now plus
                // 15 minutes and resets the counter, so after expiry the user again has five
                // tries.
                if (user.FailedLogins >= MaxFailedLogins) { user.LockedUntilUtc = DateTime.UtcNow.Add(Lockout); user.FailedLogins = 0; }
                await db.SaveChangesAsync();
                return Results.Problem("E-posta veya şifre hatalı.", statusCode: 401);
            }
            // A success clears both the counter and any expired lock.
            user.FailedLogins = 0; user.LockedUntilUtc = null; user.LastLoginUtc = DateTime.UtcNow;
            // Başarılı giriş kayıt defterine düşer (kim, ne zaman).
            db.Audit.Add(new AuditEntry { TenantId = user.TenantId, UserId = user.Id, UserName = user.DisplayName, Action = "Giriş", EntityType = "Kullanıcı", EntityId = user.Id.ToString(), Summary = "Oturum açıldı" });
            await db.SaveChangesAsync();
            // The token travels only as a cookie; its options come from the token service based on
            // the request.
            http.Response.Cookies.Append("welvolia_token", tokens.Create(user), tokens.Cookie(http.Request));
            // A missing branch yields an empty name rather than an error.
            var branch = await db.Branches.Where(b => b.Id == user.BranchId).Select(b => b.Name).FirstOrDefaultAsync() ?? "";
            return Results.Ok(Me(user, branch));
        });

        api.MapPost("/auth/logout", (HttpContext http) =>
        {
            // A browser removes a cookie only when name and path match, so this path must match
            // the one the token cookie was set with.
            http.Response.Cookies.Delete("welvolia_token", new CookieOptions { Path = "/" });
            return Results.NoContent();
        });
    }

    public static void MapPlatform(this RouteGroupBuilder api)
    {
        api.MapGet("/users/me", async (AppDbContext db, ICurrentUser current) =>
        {
            // Requiring IsActive means a user deactivated after login gets 401 here even with a
            // still-valid cookie.
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == current.UserId && u.IsActive);
            if (user is null) return Results.Unauthorized();
            var branch = await db.Branches.Where(b => b.Id == user.BranchId).Select(b => b.Name).FirstOrDefaultAsync() ?? "";
            return Results.Ok(Me(user, branch));
        });

        // Referans listeleri (tür/durum/rol/oda/ödeme), hekimler, hizmetler ve aşı protokolleri.
        api.MapGet("/meta", async (AppDbContext db) => Results.Ok(new
        {
            speciesGroups = new[] { "Kedi", "Köpek", "Büyükbaş", "Küçükbaş", "Kuş", "Diğer" },
            appointmentTypes = new[] { "Muayene", "Aşı", "Kontrol", "Operasyon", "Saha", "Laboratuvar" },
            appointmentStatuses = AppointmentStatus.All,
            rooms = new[] { "Muayene 1", "Muayene 2", "Cerrahi & Saha" },
            roles = Roles.All,
            payMethods = new[] { "Nakit", "Kart", "Havale", "Açık hesap" },
            users = await db.Users.Where(u => u.IsActive && (u.Role == "Hekim" || u.Role == "Yönetici"))
                .Select(u => new { id = u.Id, name = u.DisplayName, initials = u.Initials }).ToListAsync(),
            // Hizmetler + aşı protokolleri (klinik kataloğu).
            services = await db.Products.Where(p => p.IsService).OrderBy(p => p.Name).Select(p => new { id = p.Id, name = p.Name, price = p.SalePrice }).ToListAsync(),
            vaccineProtocols = await db.VaccineProtocols.Where(p => !p.IsArchived).OrderBy(p => p.Species).ThenBy(p => p.VaccineName)
                .Select(p => new { species = p.Species, name = p.VaccineName, repeatDays = p.RepeatDays }).ToListAsync()
        }));

        // Personel listesi (kullanıcı yönetimi).
        api.MapGet("/users", async (AppDbContext db) =>
        {
            // Unlike login, this runs under the tenant query filter, so only the current clinic's
            // staff are listed.
            var users = await db.Users.OrderBy(u => u.DisplayName)
                .Select(u => new { id = u.Id, name = u.DisplayName, initials = u.Initials, email = u.Email, role = u.Role, isActive = u.IsActive, lastLoginUtc = u.LastLoginUtc }).ToListAsync();
            return Results.Ok(users);
        }).Requires("users.manage");

        api.MapPost("/users", async (UserRequest req, AppDbContext db, ICurrentUser current) =>
        {
            var email = (req.Email ?? "").Trim().ToLowerInvariant();
            // The email check only requires an '@'; the password rule is a 10-character minimum
            // with no other constraints.
            if (!email.Contains('@') || string.IsNullOrWhiteSpace(req.DisplayName)) return AuthExtensions.Bad("Ad ve geçerli bir e-posta gerekli.");
            if (!Roles.All.Contains(req.Role)) return AuthExtensions.Bad("Geçersiz rol.");
            if ((req.Password ?? "").Length < 10) return AuthExtensions.Bad("Şifre en az 10 karakter olmalı.");
            // Ignores filters, so an email used in any clinic, including by an archived account,
            // blocks creation.
            if (await db.Users.IgnoreQueryFilters().AnyAsync(u => u.Email == email)) return AuthExtensions.Conflict("Bu e-posta ile bir kullanıcı zaten var.");
            // Falls back to Guid.Empty when the creator has no branch. The user object is built
            // before hashing because the hasher takes the user as input.
            var user = new AppUser { BranchId = current.BranchId ?? Guid.Empty, Email = email, DisplayName = req.DisplayName.Trim(), Initials = InitialsOf(req.DisplayName), Role = req.Role };
            user.PasswordHash = Hasher.HashPassword(user, req.Password!);
            db.Users.Add(user);
            db.Log("Ekleme", "Kullanıcı", user.Id, $"{user.DisplayName} ({user.Role}) eklendi");
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/users/{user.Id}", new { id = user.Id });
        }).Requires("users.manage");

        // Kullanıcı güncelleme — rol, etkin/pasif, isim ve isteğe bağlı şifre sıfırlama.
        api.MapPatch("/users/{id:guid}", async (Guid id, UserRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // Nothing is saved unless every check below passes, because SaveChangesAsync runs only
            // at the end.
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id);
            if (user is null) return AuthExtensions.Missing("Kullanıcı");
            // Guards stop a manager deactivating themselves or giving themselves any role other
            // than "Yönetici".
            if (req.IsActive == false && id == current.UserId) return AuthExtensions.Bad("Kendi hesabınızı pasif yapamazsınız.");
            // Initials are recomputed from the trimmed name whenever the name changes.
            if (!string.IsNullOrWhiteSpace(req.DisplayName)) { user.DisplayName = req.DisplayName.Trim(); user.Initials = InitialsOf(user.DisplayName); }
            if (!string.IsNullOrWhiteSpace(req.Role))
            {
                if (!Roles.All.Contains(req.Role)) return AuthExtensions.Bad("Geçersiz rol.");
                if (id == current.UserId && req.Role != "Yönetici") return AuthExtensions.Bad("Kendi yönetici rolünüzü kaldıramazsınız.");
                user.Role = req.Role;
            }
            if (req.IsActive is { } act) user.IsActive = act;
            // An empty or null password leaves the existing hash; a non-empty one shorter than 10
            // characters rejects the whole update.
            if (!string.IsNullOrEmpty(req.Password))
            {
                if (req.Password.Length < 10) return AuthExtensions.Bad("Şifre en az 10 karakter olmalı.");
                user.PasswordHash = Hasher.HashPassword(user, req.Password);
            }
            db.Log("Güncelleme", "Kullanıcı", user.Id, $"{user.DisplayName}: rol {user.Role}, {(user.IsActive ? "etkin" : "pasif")}");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("users.manage");

        // Klinik bilgileri (ad/telefon/e-posta/adres) ve ayarlar.
        api.MapGet("/clinic", async (AppDbContext db, ICurrentUser current) =>
        {
            var tenant = await db.Tenants.FirstAsync(t => t.Id == current.TenantId);
            // Settings come from the filtered Settings set and are returned as a flat key/value
            // dictionary.
            var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value);
            return Results.Ok(new { name = tenant.Name, phone = tenant.Phone, email = tenant.Email, address = tenant.Address, settings });
        });

        api.MapPut("/clinic", async (ClinicRequest req, AppDbContext db, ICurrentUser current, LicenseService license) =>
        {
            // A non-blank name is required even when the license later overrides it.
            if (string.IsNullOrWhiteSpace(req.Name)) return AuthExtensions.Bad("Klinik adı boş olamaz.");
            var tenant = await db.Tenants.FirstAsync(t => t.Id == current.TenantId);
            // Lisans zorunluysa ve firma adı doluysa klinik adı lisanstaki firma adıdır.
            var locked = license.Status();
            // With an enforced license that has a non-empty company name, the request's name is
            // ignored and the company name is stored.
            tenant.Name = locked is { Enforced: true, Company: { Length: > 0 } } ? locked.Company! : req.Name.Trim();
            // Missing optional fields are stored as empty strings, so omitting one clears it.
            tenant.Phone = req.Phone?.Trim() ?? "";
            tenant.Email = req.Email?.Trim() ?? "";
            tenant.Address = req.Address?.Trim() ?? "";
            db.Log("Güncelleme", "Klinik", tenant.Id, "Klinik bilgileri güncellendi");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("settings.manage");

        // Ayarlar: gönderilen anahtar/değer çiftleri tek tek eklenir ya da güncellenir.
        api.MapPut("/clinic/settings", async (SettingsRequest req, AppDbContext db) =>
        {
            // All existing settings are loaded once and matched by key in memory instead of
            // querying per key.
            var given = await db.Settings.ToListAsync();
            if (req.Values is null) return AuthExtensions.Bad("Kaydedilecek ayar yok.");
            foreach (var (key, value) in req.Values)
            {
                // Validation happens inside the loop, and nothing is written before the save at
                // the end.
                if (value is null) return AuthExtensions.Bad($"“{key}” ayarının değeri boş olamaz.");
                // Keys are limited to 80 characters and values to 2000.
                if (key.Length > 80 || value.Length > 2000) return AuthExtensions.Bad("Ayar değeri çok uzun.");
                var existing = given.FirstOrDefault(s => s.Key == key);
                if (existing is null) db.Settings.Add(new ClinicSetting { Key = key, Value = value });
                else if (existing.Value != value) existing.Value = value;
            }
            // The count covers every submitted key, including those whose value did not change.
            db.Log("Güncelleme", "Ayarlar", "-", $"{req.Values!.Count} ayar kaydedildi");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("settings.manage");

        api.MapGet("/audit", async (AppDbContext db, int? take) => Results.Ok(await db.Audit.OrderByDescending(a => a.Id)
            .Take(Math.Clamp(take ?? 100, 1, 500))
            .Select(a => new { id = a.Id, at = a.AtUtc, user = a.UserName, action = a.Action, entity = a.EntityType, summary = a.Summary }).ToListAsync()))
            .Requires("audit.view");
    }
}
