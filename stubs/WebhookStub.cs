// Stand-in for the clinic's own SMS webhook (WebhookSender in 003_WELVOLIAApi/src/SenderProviders.cs). Point the
// clinic's webhook URL at http://127.0.0.1:5199/webhook. Written from what WebhookSender sends:
//   HEAD /webhook                                  -> 200 (the sender's check only needs an answer)
//   POST /webhook {phone, text, kind} (Bearer key) -> 202 {id}; 401 when Webhook:ApiKey is set and the key differs
//   GET  /webhook                                  -> every message it received, in order.
using System.Collections.Concurrent;
using System.Text.Json;

namespace WELVOLIA.Stubs;

public static class WebhookStub
{
    public sealed record Received(string Id, string Phone, string Text, string Kind, string? Key, DateTime AtUtc);

    public static void Map(RouteGroupBuilder g, IConfiguration config)
    {
        var apiKey = config["Webhook:ApiKey"];
        var received = new ConcurrentQueue<Received>();

        g.MapMethods("/", ["HEAD"], () => Results.Ok());

        g.MapPost("/", (HttpRequest request, JsonElement body) =>
        {
            var key = StubApp.Bearer(request);
            if (!string.IsNullOrEmpty(apiKey) && key != apiKey) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var item = new Received(StubApp.Token(), NetGsmStub.Str(body, "phone"), NetGsmStub.Str(body, "text"),
                NetGsmStub.Str(body, "kind"), key, DateTime.UtcNow);
            received.Enqueue(item);
            return Results.Json(new { id = item.Id }, statusCode: 202);
        });

        g.MapGet("/", () => Results.Json(received.ToArray()));
    }
}
