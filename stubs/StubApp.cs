namespace WELVOLIA.Stubs;

/// <summary>
/// One small app holding the stand-ins for the outside servers the program talks to, each under
/// its own path: /netgsm (NetGSM SMS), /webhook (the SMS webhook), /iys (İYS registry), /google
/// (Google OAuth and Drive). Start: dotnet run --project stubs -- --urls http://127.0.0.1:5199
/// </summary>
public static class StubApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        NetGsmStub.Map(app.MapGroup("/netgsm"), app.Configuration);
        WebhookStub.Map(app.MapGroup("/webhook"), app.Configuration);
        IysStub.Map(app.MapGroup("/iys"), app.Configuration);
        GoogleStub.Map(app.MapGroup("/google"), app.Configuration);
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>A fresh random token for codes, access and refresh tokens and ids.</summary>
    internal static string Token() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>The bearer token of the request, or null.</summary>
    internal static string? Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") ? h[7..] : null;
}
