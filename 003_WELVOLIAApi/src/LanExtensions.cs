using System.Net;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using WELVOLIA.Lan;

namespace WELVOLIA.Api;

public static class LanExtensions
{
    /// <summary>Bu sunucu klinik ağındaki bilgisayarlara verilerini paylaşacak mı?</summary>
    public static bool Shared(this IConfiguration configuration) =>
        configuration.GetValue("Network:Share", false);

    /// <summary>Ağ bulma için yalnızca ağ paylaşımı açıkken bir hizmet ekler.</summary>
    public static IServiceCollection AddLan(this IServiceCollection services, IConfiguration configuration)
    {
        // With sharing off, nothing listens on the discovery port at all.
        if (configuration.Shared()) services.AddHostedService<LanResponder>();
        return services;
    }

    /// <summary>Özel ağ dışından gelen istekleri 403 ile reddeder.
    /// Network:AllowPublic açıksa (varsayılan olarak geliştirme ortamında)
    /// uygulanmaz.</summary>
    public static void UseLanGuard(this WebApplication app)
    {
        // The default follows the environment: true in Development, so the guard is skipped unless
        // the setting says otherwise.
        if (app.Configuration.GetValue("Network:AllowPublic", app.Environment.IsDevelopment())) return;
        app.Use(async (ctx, next) =>
        {
            IPAddress? ip = ctx.Connection.RemoteIpAddress;
            // A connection with no remote address is let through; only a known non-private address
            // is refused.
            if (ip is not null && !LanDiscovery.IsPrivate(ip))
            {
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    message = "Bu sunucuya yalnızca klinik ağından bağlanılabilir."
                });
                // Returning without next() ends the pipeline, so no later middleware or endpoint
                // runs.
                return;
            }
            await next();
        });
    }

    /// <summary>Ağdaki diğer bilgisayarların bu sunucuyu bulmak için kullandığı
    /// bilgi. Paylaşım kapalıyken adres listesi boş döner.</summary>
    public static void MapLan(this RouteGroupBuilder secured)
    {
        secured.MapGet("/network", (IConfiguration configuration, HttpContext http) =>
        {
            bool shared = configuration.Shared();
            // The port the request actually arrived on, so the advertised addresses match what
            // this client reached.
            int port = http.Connection.LocalPort;
            IPAddress? ip = http.Connection.RemoteIpAddress;
            return Results.Ok(new
            {
                shared,
                machine = Environment.MachineName,
                port,
                addresses = shared
                    ? LanDiscovery.LocalAddresses().Select(a => $"http://{a}:{port}").ToArray()
                    : Array.Empty<string>(),
                local = ip is not null && !IPAddress.IsLoopback(ip)
            });
        });
    }
}
