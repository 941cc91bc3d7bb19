// Stand-in for the İYS consent registry (IysService in 003_WELVOLIAApi/src/IysService.cs). Point the clinic's İYS
// test address (TestBaseUrl) at http://127.0.0.1:5199/iys. Written from what IysService sends and reads:
//   POST /oauth2/token {username, password, grant_type} -> {access_token, expires_in}; 401 {errors:[{message}]} otherwise
//   POST /sps/{iysCode}/brands/{brandCode}/consents (Bearer) {consentDate, source, recipient, recipientType, status, type}
//        -> {transactionId}; 400 {errors:[{message}]} for a record the registry cannot take
//   GET  /sps/{iysCode}/brands/{brandCode}/consents -> the consents it took from the brand, in order
//   GET  /sps/{iysCode}/brands/{brandCode}/consents/changes?after=&limit= (Bearer) -> {after, list:[…]}:
//        the changes made at the registry (by the recipients) after the cursor
//   POST /sps/{iysCode}/brands/{brandCode}/consents/changes {recipient, type, status, source?, consentDate?}
//        -> a recipient's own change at the registry (its web site or call centre); the next pull hands it back.
// The account it checks: Iys:Username / Iys:Password (defaults welvolia / iys-sifre).
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WELVOLIA.Stubs;

public static class IysStub
{
    public sealed record Consent(string TransactionId, string Recipient, string RecipientType, string Type, string Status,
        string Source, string ConsentDate, DateTime AtUtc);

    public sealed record Change(long Seq, string Recipient, string Type, string Status, string Source, string ConsentDate);

    public static void Map(RouteGroupBuilder g, IConfiguration config)
    {
        string username = config["Iys:Username"] ?? "welvolia", password = config["Iys:Password"] ?? "iys-sifre";
        var tokens = new ConcurrentDictionary<string, DateTime>();
        var consents = new ConcurrentDictionary<string, ConcurrentQueue<Consent>>();
        var changes = new ConcurrentDictionary<string, List<Change>>();
        long seq = 0;
        static IResult Error(string message, int status) => Results.Json(new { errors = new[] { new { message } } }, statusCode: status);
        bool Signed(HttpRequest r) => StubApp.Bearer(r) is { } t && tokens.TryGetValue(t, out var until) && until > DateTime.UtcNow;

        g.MapPost("/oauth2/token", (JsonElement body) =>
        {
            if (NetGsmStub.Str(body, "username") != username || NetGsmStub.Str(body, "password") != password)
                return Error("Kullanıcı adı veya şifre hatalı.", 401);
            var token = StubApp.Token();
            tokens[token] = DateTime.UtcNow.AddHours(2);
            return Results.Json(new { access_token = token, expires_in = 7200, token_type = "bearer" });
        });

        var brand = g.MapGroup("/sps/{iysCode}/brands/{brandCode}/consents");

        brand.MapPost("/", (string iysCode, string brandCode, HttpRequest request, JsonElement body) =>
        {
            if (!Signed(request)) return Error("Oturum geçersiz.", 401);
            string S(string n) => NetGsmStub.Str(body, n);
            if (S("type") is not ("MESAJ" or "ARAMA" or "EPOSTA")) return Error("Geçersiz izin tipi: " + S("type"), 400);
            if (S("status") is not ("ONAY" or "RET")) return Error("Geçersiz izin durumu: " + S("status"), 400);
            if (S("type") == "EPOSTA" ? !S("recipient").Contains('@') : !Regex.IsMatch(S("recipient"), @"^\+905\d{9}$"))
                return Error("Alıcı geçersiz: " + S("recipient"), 400);
            if (!S("source").StartsWith("HS_")) return Error("Geçersiz izin kaynağı: " + S("source"), 400);
            var consent = new Consent(StubApp.Token(), S("recipient"), S("recipientType"), S("type"), S("status"), S("source"), S("consentDate"), DateTime.UtcNow);
            consents.GetOrAdd(iysCode + "/" + brandCode, _ => new()).Enqueue(consent);
            return Results.Json(new { transactionId = consent.TransactionId });
        });

        brand.MapGet("/", (string iysCode, string brandCode) =>
            Results.Json(consents.TryGetValue(iysCode + "/" + brandCode, out var list) ? list.ToArray() : []));

        brand.MapGet("/changes", (string iysCode, string brandCode, string? after, int? limit, HttpRequest request) =>
        {
            if (!Signed(request)) return Error("Oturum geçersiz.", 401);
            var from = long.TryParse(after, out var a) ? a : 0;
            var list = changes.GetOrAdd(iysCode + "/" + brandCode, _ => new());
            Change[] page;
            lock (list) page = list.Where(c => c.Seq > from).Take(Math.Clamp(limit ?? 100, 1, 1000)).ToArray();
            return Results.Json(new
            {
                after = (page.Length > 0 ? page[^1].Seq : from).ToString(),
                list = page.Select(c => new { c.Recipient, recipientType = "BIREYSEL", c.Type, c.Status, c.Source, c.ConsentDate }),
            }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        });

        brand.MapPost("/changes", (string iysCode, string brandCode, JsonElement body) =>
        {
            string S(string n) => NetGsmStub.Str(body, n);
            var change = new Change(Interlocked.Increment(ref seq), S("recipient"), S("type"), S("status"),
                S("source") is { Length: > 0 } src ? src : "HS_WEB",
                S("consentDate") is { Length: > 0 } at ? at : DateTime.UtcNow.AddHours(3).ToString("yyyy-MM-dd HH:mm:ss"));
            var list = changes.GetOrAdd(iysCode + "/" + brandCode, _ => new());
            lock (list) list.Add(change);
            return Results.Json(new { seq = change.Seq });
        });
    }
}
