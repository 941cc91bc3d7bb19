/*
 * Hooks license checks into the web host. It registers a named HTTP client, a singleton
 * LicenseService and a background worker, adds middleware that answers 402 to API calls while the
 * license is unusable, and maps the open license endpoints. The worker and the refresh endpoint
 * both call RefreshAsync. When the resulting status is usable and names a company, both pass that
 * name to ApplyAsync against the database. Activation admits only loopback callers or holders of
 * settings.manage, and demands administrator details when no tenant row exists yet.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using WELVOLIA.Licensing;

namespace WELVOLIA.Api;

/// <summary>
/// Checks the license periodically and keeps the running company in step with
/// the license whenever its stored state changes.
/// </summary>
public sealed class LicenseWorker(
    IServiceScopeFactory scopes, LicenseService license, Maintenance maintenance,
    ILogger<LicenseWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The first check waits 15 seconds after start, and cancellation during that wait ends the
        // worker without any check.
        try { await Task.Delay(TimeSpan.FromSeconds(15), ct); } catch (TaskCanceledException) { return; }
        // MinValue makes the elapsed time exceed 12 hours on the first pass, so a refresh runs
        // then unless a restore is under way.
        var lastCheck = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                license.Touch();
                // The loop wakes every 30 minutes. lastCheck moves only after the server was
                // reached, so an unreachable server keeps the elapsed time above 12 hours and is
                // retried on every tick.
                if (DateTime.UtcNow - lastCheck > TimeSpan.FromHours(12) || license.NeedsCheck)
                {
                    // While a restore is running the worker waits it out.
                    if (!maintenance.Restoring)
                    {
                        var (reached, stateChanged) = await license.RefreshAsync(ct);
                        if (reached) lastCheck = DateTime.UtcNow;
                        // The running company must follow a changed license state.
                        if (stateChanged)
                        {
                            var active = license.Status();
                            if (active is { Usable: true, Company: { Length: > 0 } company })
                            {
                                // The hosted service lives for the whole run, so the scoped
                                // AppDbContext and CurrentUser come from a fresh scope that is
                                // disposed after ApplyAsync.
                                using var scope = scopes.CreateScope();
                                await LicenseService.ApplyAsync(
                                    scope.ServiceProvider.GetRequiredService<AppDbContext>(),
                                    scope.ServiceProvider.GetRequiredService<CurrentUser>(),
                                    company, null, ct);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Other failures are logged and the loop carries on to its delay. Cancellation
                // exceptions are excluded so they end the worker.
                log.LogError(ex, "Lisans yoklaması tamamlanamadı");
            }
            // Cancellation during the 30-minute wait leaves the loop.
            try { await Task.Delay(TimeSpan.FromMinutes(30), ct); } catch (TaskCanceledException) { break; }
        }
    }
}

public static class LicenseEndpoints
{
    public static IServiceCollection AddLicensing(this IServiceCollection services)
    {
        // The 15-second timeout applies to clients created under the name "license".
        services.AddHttpClient("license", c => c.Timeout = TimeSpan.FromSeconds(15));
        services.AddSingleton<LicenseService>();
        services.AddHostedService<LicenseWorker>();
        return services;
    }

    /// <summary>
    /// Paths outside /api/v1, and any path under /api/v1/license, always pass to next. For example,
    /// /api/v1/customers with an unusable enforced license gets 402, while /api/v1/license/activate
    /// goes through.
    /// </summary>
    public static void UseLicense(this WebApplication app) => app.Use(async (ctx, next) =>
    {
        var license = ctx.RequestServices.GetRequiredService<LicenseService>();
        // Ordinary API use requires a valid license; only the license endpoints run without one.
        if (license.Enforced && ctx.Request.Path.StartsWithSegments("/api/v1")
            && !ctx.Request.Path.StartsWithSegments("/api/v1/license")
            && license.Status() is { Usable: false } state)
        {
            ctx.Response.StatusCode = StatusCodes.Status402PaymentRequired;
            // When the status carries no message, the generic text is used, and next is skipped so
            // the request ends here.
            await ctx.Response.WriteAsJsonAsync(new { message = state.Message ?? "Lisans gerekli.", status = "lisans", state = state.State });
            return;
        }
        await next();
    });

    private static async Task<object> ShapeAsync(
        LicenseService license, AppDbContext db, CancellationToken ct)
    {
        var state = license.Status();
        // IgnoreQueryFilters looks across every tenant row regardless of filters, so legacyData is
        // true only when no tenant exists at all.
        var opened = await db.Tenants.IgnoreQueryFilters().AnyAsync(ct);
        // window reads "WELVOLIA - Demo" for company "Demo" and plain "WELVOLIA" when the company
        // is null or empty.
        return new
        {
            state.Enforced, state.State, state.Usable, state.Company, state.EndDate,
            state.DaysLeft, state.Key, state.MachineId, state.Message, state.Seats,
            warning = state.State == "expiring",
            legacyData = !opened,
            window = state.Company is { Length: > 0 } c ? $"WELVOLIA - {c}" : "WELVOLIA",
        };
    }

    public static void MapLicense(this RouteGroupBuilder open)
    {
        open.MapGet("/license", async (LicenseService license, AppDbContext db, CancellationToken ct)
            => Results.Ok(await ShapeAsync(license, db, ct)));

        // A key is entered only from the machine the product runs on or by an
        // administrator.
        open.MapPost("/license/activate", async (ActivateRequest req, HttpContext http, LicenseService license, AppDbContext db,
            CurrentUser current, CancellationToken ct) =>
        {
            var origin = http.Connection.RemoteIpAddress;
            // A request with no remote address counts as not local.
            var local = origin is not null && System.Net.IPAddress.IsLoopback(origin);
            var administrator = http.User.Identity?.IsAuthenticated == true
                && Permissions.For(current.Role).Contains("settings.manage");
            if (!local && !administrator)
                return Results.Json(new { message = "Lisans yalnızca programın kurulu olduğu bilgisayardan ya da yönetici hesabıyla etkinleştirilir." },
                    statusCode: StatusCodes.Status403Forbidden);

            // A brand-new relation creates its administrator in the same step.
            var fresh = !await db.Tenants.IgnoreQueryFilters().AnyAsync(ct);
            // The account is built before validation but is passed to ApplyAsync only on a fresh
            // install.
            var account = new LicenseService.AdminAccount(req.AdminName, req.AdminEmail, req.AdminPassword);
            // On a fresh install the trimmed name needs at least 2 characters, the email an '@'
            // and the password at least 8 characters, so a name of "A" is rejected. Existing
            // installs skip this check.
            if (fresh && ((req.AdminName ?? "").Trim().Length < 2 || !(req.AdminEmail ?? "").Contains('@')
                || (req.AdminPassword ?? "").Length < 8))
                return AuthExtensions.Bad("İlk kurulum için yönetici adı, e-posta adresi ve en az 8 karakterli şifre gerekli.");

            // The key is activated before the company is applied, and either failure returns the
            // message as a bad request.
            var (ok, message, accepted) = await license.ActivateAsync(req.Key, ct);
            if (!ok || accepted is null) return AuthExtensions.Bad(message);

            // ApplyAsync returns an error text, or null on success.
            var failure = await LicenseService.ApplyAsync(db, current, accepted.Company, fresh ? account : null, ct);
            if (failure is not null) return AuthExtensions.Bad(failure);

            return Results.Ok(await ShapeAsync(license, db, ct));
        });

        open.MapPost("/license/refresh", async (LicenseService license, AppDbContext db, CurrentUser current, CancellationToken ct) =>
        {
            // The company is applied whenever the server was reached, not only when the state
            // changed as in the worker.
            var (reached, _) = await license.RefreshAsync(ct);
            // The running company follows the name carried by a refreshed license.
            if (reached)
            {
                var active = license.Status();
                if (active is { Usable: true, Company: { Length: > 0 } company })
                    await LicenseService.ApplyAsync(db, current, company, null, ct);
            }
            // The shaped state is returned even when the server could not be reached, and
            // serverReached tells the caller which case occurred.
            return Results.Ok(new { serverReached = reached, state = await ShapeAsync(license, db, ct) });
        });
    }

    /// <summary>
    /// The three admin fields are read only when no tenant exists yet.
    /// </summary>
    public sealed record ActivateRequest(string Key, string? AdminName, string? AdminEmail, string? AdminPassword);
}
