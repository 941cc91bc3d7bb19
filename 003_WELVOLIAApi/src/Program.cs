/*
 * Boots the web API. It registers services, builds the host, runs the middleware in a fixed order
 * around the licence gate, maps the endpoint groups and prepares the database before serving. The
 * static steps on the partial Program class share only the builder and the built app, and they
 * must run in the order the top-level statements call them, because middleware order decides which
 * check sees a request first. Authentication reads the JWT from the Authorization header or from a
 * cookie, and takes its signing key from the TokenService singleton. Startup preparation upgrades
 * the schema, can seed demo data and backfills defaults before Run starts listening.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using WELVOLIA.Api;
using WELVOLIA.Api.Endpoints;
using WELVOLIA.Application;
using WELVOLIA.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
Program.AddServices(builder);

var app = builder.Build();

Program.UseBeforeLicense(app);
app.UseLicense();
Program.UseAfterLicense(app);
Program.MapEndpoints(app);
// PrepareAsync is awaited before Run, so schema changes and backfills finish before any request is
// accepted, and an exception thrown there stops startup.
await Program.PrepareAsync(app);

app.Run();

/// <summary>
/// The wiring is split into steps so the test host builds the same services, middleware and
/// endpoint groups; only the licence gate (UseLicense) is added here, between the two middleware steps.
/// </summary>
public partial class Program
{
    public static void AddServices(WebApplicationBuilder builder)
    {
        builder.Services.AddEndpointsApiExplorer();
        // Swagger schema ids use the full type name with the nested-type separator '+' replaced by
        // '.', so nested types with the same short name in different outer classes do not collide;
        // for example Outer+Request becomes Outer.Request.
        builder.Services.AddSwaggerGen(o => o.CustomSchemaIds(type => type.FullName!.Replace('+', '.')));
        builder.Services.AddApplication();
        builder.Services.AddInfrastructure(builder.Configuration);
        builder.Services.AddProblemDetails();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new UtcDateTimeConverter()));
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<CurrentUser>();
        // Infrastructure ICurrentUser olarak ayni örneği kullanır.
        builder.Services.AddScoped<WELVOLIA.Infrastructure.ICurrentUser>(sp => sp.GetRequiredService<CurrentUser>());
        builder.Services.AddSingleton<TokenService>();
        builder.Services.AddMessaging(builder.Configuration);
        builder.Services.AddIys(builder.Configuration);
        builder.Services.AddSingleton<BackupService>();
        builder.Services.AddDrive();
        builder.Services.AddLicensing();
        builder.Services.AddSingleton<SeatService>();
        builder.Services.AddLan(builder.Configuration);
        builder.Services.AddCatalog();
        // GetValue defaults to true, so BackupWorker is registered unless Backup:AutoRun is
        // explicitly false; a missing key still turns it on.
        if (builder.Configuration.GetValue("Backup:AutoRun", true))
            builder.Services.AddHostedService<BackupWorker>();
        builder.Services.AddBookingLimits();

        // The scheme name "Bearer" must match the named options below, or the handler would run
        // without this validation setup.
        builder.Services.AddAuthentication("Bearer").AddJwtBearer();
        // Configure<TokenService> resolves the singleton when the options are first built, so
        // tokens are checked with the same Key that the TokenService instance holds.
        builder.Services.AddOptions<JwtBearerOptions>("Bearer").Configure<TokenService>((options, tokens) =>
        {
            options.MapInboundClaims = false; // JWT claim'lerini .NET XML remap'inden koru (sub/role/perm kısa kalsın)
            // Issuer and audience must both equal "welvolia", and expiry is allowed one minute of
            // clock skew. Inbound mapping is off, so name and role checks only match claims whose
            // type is the long ClaimTypes URI.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = "welvolia",
                ValidAudience = "welvolia",
                IssuerSigningKey = tokens.Key,
                NameClaimType = System.Security.Claims.ClaimTypes.Name,
                RoleClaimType = System.Security.Claims.ClaimTypes.Role,
                ClockSkew = TimeSpan.FromMinutes(1)
            };
            // Token: önce Authorization başlığı, sonra HttpOnly cookie.
            options.Events = new JwtBearerEvents
            {
                OnMessageReceived = ctx =>
                {
                    // The cookie is consulted only when the header supplied no token, so a header
                    // token always takes precedence.
                    if (string.IsNullOrEmpty(ctx.Token) &&
                        ctx.Request.Cookies.TryGetValue("welvolia_token", out var cookieToken))
                        ctx.Token = cookieToken;
                    return Task.CompletedTask;
                }
            };
        });
        builder.Services.AddAuthorization();
    }

    public static void UseBeforeLicense(WebApplication app)
    {
        // The exception handler is registered first, so unhandled exceptions from every later
        // middleware and endpoint become problem-details responses.
        app.UseExceptionHandler();

        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        // Çerez kimliği + POST ⇒ istek sınırı: yazma isteği (GET/HEAD/OPTIONS dışı) /api/ altındaysa
        // istemci X-Requested-With başlığı taşımak ZORUNDA.
        app.Use(async (ctx, next) =>
        {
            // Every non-GET/HEAD/OPTIONS request under /api must carry X-Requested-With exactly
            // "welvolia". This runs before authentication, so a request without it is refused even with a
            // valid token. /health is outside /api and is not checked.
            if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method)
                && !HttpMethods.IsOptions(ctx.Request.Method)
                && ctx.Request.Path.StartsWithSegments("/api")
                && ctx.Request.Headers["X-Requested-With"] != "welvolia")
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { error = "Eksik istek başlığı." });
                return;
            }
            await next();
        });

        // LAN koruması + bakım modu + lisans kapısı.
        app.UseLanGuard();
        // The LAN guard and maintenance check run before the licence gate and before
        // authentication, so they act on requests that are not yet authenticated.
        app.UseMaintenance();
    }

    public static void UseAfterLicense(WebApplication app)
    {
        // Seat handling and rate limiting run after the licence gate but before authentication and
        // authorization.
        app.UseSeats();
        app.UseRateLimiter();

        app.UseAuthentication();
        app.UseAuthorization();

        // Askıya alınmış/silinmiş hesabın açık oturumu (kalan token ömrü boyunca) dışarı atılır.
        app.Use(async (ctx, next) =>
        {
            // Only authenticated requests with a NameIdentifier claim that parses as a GUID are
            // checked; a missing or non-GUID value passes through. Each checked request costs one
            // database query.
            if (ctx.User.Identity?.IsAuthenticated == true
                && Guid.TryParse(ctx.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value, out var uid))
            {
                var db = ctx.RequestServices.GetRequiredService<WELVOLIA.Infrastructure.AppDbContext>();
                // IgnoreQueryFilters keeps global filters from hiding the row, so the explicit
                // IsActive and IsArchived test decides; a user row that no longer exists also
                // yields false.
                var aktif = await db.Users.IgnoreQueryFilters()
                    .AnyAsync(u => u.Id == uid && u.IsActive && !u.IsArchived, ctx.RequestAborted);
                if (!aktif)
                {
                    // Deleting the cookie stops the browser from resending the token, and
                    // returning here skips the rest of the pipeline.
                    ctx.Response.Cookies.Delete("welvolia_token");
                    ctx.Response.StatusCode = 401;
                    await ctx.Response.WriteAsJsonAsync(new { error = "Hesabınız pasife alındı. Yöneticinize başvurun." });
                    return;
                }
            }
            await next();
        });

        // Optimistic concurrency: aynı kaydı iki kişi aynı anda kaydederse
        // sessiz ezme yerine 409 döner.
        app.Use(async (ctx, next) =>
        {
            // This wrapper encloses everything registered after it, so a
            // DbUpdateConcurrencyException thrown by any endpoint becomes a 409 here instead of
            // reaching the exception handler.
            try
            {
                await next();
            }
            catch (DbUpdateConcurrencyException)
            {
                ctx.Response.StatusCode = 409;
                await ctx.Response.WriteAsJsonAsync(new { error = "Kayıt siz açtıktan sonra başka biri tarafından değiştirildi. Sayfayı yenileyip tekrar deneyin." });
            }
        });
    }

    public static void MapEndpoints(WebApplication app)
    {
        // /health lies outside /api, so it needs no authorization and skips the X-Requested-With
        // check.
        app.MapGet("/health", () => Results.Ok(new { status = "healthy", service = "WELVOLIA.Api", timestamp = DateTimeOffset.UtcNow }));

        // Groups mapped directly on v1 carry no authorization requirement; only those on the api
        // group below inherit RequireAuthorization.
        var v1 = app.MapGroup("/api/v1");
        v1.MapAuth();
        v1.MapLicense();
        v1.MapPublicBooking();   // Herkese açık randevu uçları.
        v1.MapSeatsOpen();
        v1.MapPublicOwnerPortal();

        // MapGroup("") adds no path segment, so the protected endpoints share the /api/v1 prefix
        // with the open ones.
        var api = v1.MapGroup("").RequireAuthorization();
        api.MapPlatform();
        api.MapLan();
        api.MapCatalog();
        api.MapPatients();
        api.MapAppointments();
        api.MapClinical();
        api.MapInventory();
        api.MapFinance();
        api.MapFarms();
        api.MapReports();
        api.MapMessages();
        api.MapMessagingConfig();
        api.MapAttachments();
        api.MapLab();
        api.MapBookingSettings();
        api.MapHospital();
        api.MapHospitalSms();
        api.MapBackups();
        // MapDrive and MapLabInbox also receive the unprotected v1 group in addition to the
        // protected one.
        api.MapDrive(v1);
        api.MapExport();
        api.MapConsents();
        api.MapImport();
        api.MapOwnerDirectory();
        api.MapVaccineWizard();
        api.MapCash();
        api.MapAdvancedReports();
        api.MapBarcodes();
        api.MapTarbil();
        api.MapIys();
        api.MapLabInbox(v1);
        api.MapSeats();
        api.MapOwnerPortal();
    }

    public static async Task PrepareAsync(WebApplication app)
    {
        // Şema güvenli şekilde otomatik ilerler (yeni tablo/sütun).
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<WELVOLIA.Infrastructure.AppDbContext>();
            // EnsureAsync reports the tables and columns it added, and the log line is written
            // only when at least one was added.
            var upgrade = await WELVOLIA.Infrastructure.SchemaUpgrade.EnsureAsync(db);
            if (upgrade.AddedTables.Count + upgrade.AddedColumns.Count > 0)
                app.Logger.LogInformation("Şema güncellendi. Yeni tablolar: {Tables}. Yeni sütunlar: {Columns}.",
                    string.Join(", ", upgrade.AddedTables), string.Join(", ", upgrade.AddedColumns));

            // Demo veri yalnız açıkça istenirse tohumlanır (Seed:Demo=true).
            if (app.Configuration.GetValue<bool>("Seed:Demo"))
            {
                // With Seed:Demo on, a missing or whitespace-only Seed:DefaultPassword makes
                // startup throw before any seeding happens.
                var defaultPassword = app.Configuration["Seed:DefaultPassword"];
                if (string.IsNullOrWhiteSpace(defaultPassword))
                    throw new InvalidOperationException("Seed:DefaultPassword is required when Seed:Demo is enabled.");
                await WELVOLIA.Infrastructure.Seed.RunAsync(db, defaultPassword);
            }

            // BackfillDefaultsAsync returns how many defaults it added, and the message is logged
            // only when that count is positive.
            if (await LicenseService.BackfillDefaultsAsync(db) > 0)
                app.Logger.LogInformation("Başlangıç tanımları (aşı protokolleri, hizmetler) eklendi.");

            // Consent tarihçesi: eski izinler için başlangıç kaydı.
            var consentBackfill = await WELVOLIA.Api.Endpoints.ConsentEndpoints.BackfillAsync(db);
            if (consentBackfill > 0)
                app.Logger.LogInformation("İzin tarihçesi: {Count} eski izin için başlangıç kaydı yazıldı.", consentBackfill);
        }
    }
}
