// Stand-in for NetGSM, the SMS provider (003_WELVOLIAApi/src/NetGsmSender.Members.cs). Point the program at it with
// Messaging:NetGSM:BaseUrl = http://127.0.0.1:5199/netgsm. Written from what NetGsmSender sends and reads:
//   POST /auth/v3/token {usercode, password, appname}  -> {access_token, expires_in} or 401 {code:"invalid_credentials"}
//   POST /sms/v3/send (Bearer) {header, messages:[{msg, no}], encoding, iysfilter}
//        -> {accepted, rejectedItems:[{no, reason}]}; 401 {code:"UNAUTHENTICATED"} for an unknown token,
//           400 {code:"REJECTED_HEADER"} for a header the account does not hold
//   GET  /messages -> every message it accepted, in order.
// The account it checks: NetGsm:Username / NetGsm:Password / NetGsm:Header (defaults welvolia / deneme-sifre / WELVOLIA).
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WELVOLIA.Stubs;

public static class NetGsmStub
{
    public sealed record Message(string Header, string No, string Msg, string Encoding, string IysFilter, DateTime AtUtc);

    public static void Map(RouteGroupBuilder g, IConfiguration config)
    {
        string username = config["NetGsm:Username"] ?? "welvolia", password = config["NetGsm:Password"] ?? "deneme-sifre",
            header = config["NetGsm:Header"] ?? "WELVOLIA";
        var tokens = new ConcurrentDictionary<string, DateTime>();
        var messages = new ConcurrentQueue<Message>();

        g.MapPost("/auth/v3/token", (JsonElement body) =>
        {
            if (Str(body, "usercode") != username || Str(body, "password") != password)
                return Results.Json(new { code = "invalid_credentials" }, statusCode: 401);
            var token = StubApp.Token();
            tokens[token] = DateTime.UtcNow.AddHours(1);
            return Results.Json(new { access_token = token, expires_in = 3600 });
        });

        g.MapPost("/sms/v3/send", (HttpRequest request, JsonElement body) =>
        {
            if (StubApp.Bearer(request) is not { } token || !tokens.TryGetValue(token, out var until) || until < DateTime.UtcNow)
                return Results.Json(new { code = "UNAUTHENTICATED", message = "token" }, statusCode: 401);
            if (Str(body, "header") != header)
                return Results.Json(new { code = "REJECTED_HEADER", message = "header" }, statusCode: 400);
            var accepted = 0;
            var rejected = new List<object>();
            foreach (var m in body.TryGetProperty("messages", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().ToList() : [])
            {
                var no = Str(m, "no");
                var msg = Str(m, "msg");
                if (!Regex.IsMatch(no, @"^\+905\d{9}$")) { rejected.Add(new { no, reason = "INVALID_RECIPIENT" }); continue; }
                if (msg.Length == 0) { rejected.Add(new { no, reason = "INVALID_MESSAGE" }); continue; }
                messages.Enqueue(new Message(header, no, msg, Str(body, "encoding"), Str(body, "iysfilter"), DateTime.UtcNow));
                accepted++;
            }
            return Results.Json(new { accepted, rejectedItems = rejected });
        });

        g.MapGet("/messages", () => Results.Json(messages.ToArray()));
    }

    internal static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v.ToString() : "";
}
