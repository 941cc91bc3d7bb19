// Stand-in for Google's OAuth and Drive servers (DriveService in 003_WELVOLIAApi/src/DriveService.cs). Point the
// clinic's Drive test address (setting drive.testBase) at http://127.0.0.1:5199/google. Written from what DriveService
// sends and reads:
//   GET  /o/oauth2/v2/auth?client_id&redirect_uri&state… -> stands in for the user's consent: 302 to redirect_uri?code&state
//   POST /token (form) authorization_code | refresh_token, client_id, client_secret
//        -> {access_token, expires_in, refresh_token?}; 401 {error:"invalid_client"}, 400 {error:"invalid_grant"}
//   POST /revoke (form token) -> forgets the refresh token and its access tokens
//   GET  /drive/v3/about -> {user:{emailAddress}}
//   GET  /drive/v3/files?q&pageSize&pageToken -> {files:[{id,name,mimeType,size,createdTime}], nextPageToken?}
//        (q: name='…', mimeType='…', '…' in parents, trashed=false, joined by " and ")
//   POST /drive/v3/files {name, mimeType, parents?} -> {id}  (a folder or other empty file)
//   POST /upload/drive/v3/files?uploadType=multipart (multipart/related: metadata JSON, then the content) -> {id}
//   GET  /drive/v3/files/{id}?alt=media -> the content kept; DELETE /drive/v3/files/{id} -> 204
// The OAuth client it checks: Google:ClientId / Google:ClientSecret (defaults welvolia-deneme.apps.googleusercontent.com /
// google-gizli); the account that consents: Google:Email (default yedek@welvolia.example).
using System.Collections.Concurrent;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace WELVOLIA.Stubs;

/// <summary>
/// Imitates Google's OAuth consent, token and revoke endpoints and a Drive file store. Everything
/// is kept in memory for the life of the process, and a bearer token reaches the drive of the
/// account its refresh token was issued to.
/// </summary>
public static class GoogleStub
{
    sealed class Item
    {
        public string Id = StubApp.Token(), Name = "", MimeType = "application/octet-stream";
        public List<string> Parents = [];
        public byte[]? Content;
        public DateTime Created = DateTime.UtcNow;
    }

    public static void Map(RouteGroupBuilder g, IConfiguration config)
    {
        string clientId = config["Google:ClientId"] ?? "welvolia-deneme.apps.googleusercontent.com",
            clientSecret = config["Google:ClientSecret"] ?? "google-gizli", email = config["Google:Email"] ?? "yedek@welvolia.example";
        var codes = new ConcurrentDictionary<string, (string Client, string Redirect)>();
        var refreshes = new ConcurrentDictionary<string, string>();                 // refresh token -> account
        var access = new ConcurrentDictionary<string, (string Account, string Refresh, DateTime Until)>();
        var drives = new ConcurrentDictionary<string, ConcurrentDictionary<string, Item>>();   // account -> files

        static IResult Fail(int code, string message) => Results.Json(new { error = new { code, message } }, statusCode: code);
        ConcurrentDictionary<string, Item>? Drive(HttpRequest r) =>
            StubApp.Bearer(r) is { } t && access.TryGetValue(t, out var a) && a.Until > DateTime.UtcNow
                ? drives.GetOrAdd(a.Account, _ => new()) : null;
        // Every field is always sent, and a fields parameter is ignored. Drive itself returns only
        // its default fields (kind, id, name, mimeType) unless fields asks for more.
        object Shape(Item i) => new
        {
            id = i.Id, name = i.Name, mimeType = i.MimeType, parents = i.Parents,
            size = i.Content?.LongLength.ToString(), createdTime = i.Created.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        };

        g.MapGet("/o/oauth2/v2/auth", (string? client_id, string? redirect_uri, string? response_type, string? state) =>
        {
            if (client_id != clientId) return Results.Text("Error 401: invalid_client", statusCode: 401);
            if (response_type != "code" || string.IsNullOrEmpty(redirect_uri)) return Results.Text("Error 400: invalid_request", statusCode: 400);
            var code = StubApp.Token();
            codes[code] = (client_id, redirect_uri);
            return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
        });

        g.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
                return Results.Json(new { error = "invalid_client", error_description = "The OAuth client was not found." }, statusCode: 401);
            string refresh;
            if (form["grant_type"] == "authorization_code")
            {
                if (!codes.TryRemove(form["code"].ToString(), out var c) || c.Redirect != form["redirect_uri"])
                    return Results.Json(new { error = "invalid_grant", error_description = "Bad code." }, statusCode: 400);
                refresh = StubApp.Token();
                refreshes[refresh] = email;
            }
            else if (form["grant_type"] == "refresh_token")
            {
                refresh = form["refresh_token"].ToString();
                if (!refreshes.ContainsKey(refresh))
                    return Results.Json(new { error = "invalid_grant", error_description = "Token has been expired or revoked." }, statusCode: 400);
            }
            else return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            var token = StubApp.Token();
            access[token] = (refreshes[refresh], refresh, DateTime.UtcNow.AddHours(1));
            return form["grant_type"] == "authorization_code"
                ? Results.Json(new { access_token = token, expires_in = 3599, refresh_token = refresh, token_type = "Bearer" })
                : Results.Json(new { access_token = token, expires_in = 3599, token_type = "Bearer" });
        });

        g.MapPost("/revoke", async (HttpRequest request) =>
        {
            var token = (await request.ReadFormAsync())["token"].ToString();
            // Only refresh tokens can be revoked here, so an access token gets 400. Google's
            // revoke endpoint also accepts an access token.
            if (!refreshes.TryRemove(token, out _)) return Results.Json(new { error = "invalid_token" }, statusCode: 400);
            foreach (var a in access.Where(a => a.Value.Refresh == token)) access.TryRemove(a.Key, out _);
            return Results.Ok();
        });

        // This stub ignores fields and always returns the email. Drive refuses about.get when no
        // fields parameter is given.
        g.MapGet("/drive/v3/about", (HttpRequest request) =>
            Drive(request) is null ? Fail(401, "Invalid Credentials")
                : Results.Json(new { user = new { emailAddress = access[StubApp.Bearer(request)!].Account } }));

        g.MapGet("/drive/v3/files", (HttpRequest request, string? q, int? pageSize, string? pageToken) =>
        {
            if (Drive(request) is not { } files) return Fail(401, "Invalid Credentials");
            var tests = new List<Func<Item, bool>>();
            // Only the four clause forms below are understood, joined by " and ", and quoted
            // values are taken verbatim. Drive's query language also has or, not, contains and
            // backslash-escaped quotes, which this stub rejects or misreads.
            foreach (var clause in (q ?? "").Split(" and ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (clause.StartsWith("name='")) { var v = clause[6..^1]; tests.Add(i => i.Name == v); }
                else if (clause.StartsWith("mimeType='")) { var v = clause[10..^1]; tests.Add(i => i.MimeType == v); }
                // Deleted files are gone at once here: nothing is ever in the trash.
                else if (clause is "trashed=false" or "trashed=true") { var v = clause.EndsWith("true"); tests.Add(_ => !v); }
                else if (clause.StartsWith('\'') && clause.EndsWith("' in parents")) { var v = clause[1..^12]; tests.Add(i => i.Parents.Contains(v)); }
                else return Fail(400, "Invalid Value: " + clause);
            }
            var all = files.Values.Where(i => tests.All(t => t(i))).OrderBy(i => i.Created).ToList();
            var from = int.TryParse(pageToken, out var p) ? p : 0;
            var size = Math.Clamp(pageSize ?? 100, 1, 1000);
            var page = all.Skip(from).Take(size).Select(Shape).ToList();
            // The next page token is the plain offset, such as "100" after a first page of 100.
            // Drive's tokens are opaque strings.
            return from + size < all.Count
                ? Results.Json(new { files = page, nextPageToken = (from + size).ToString() })
                : Results.Json(new { files = page });
        });

        g.MapPost("/drive/v3/files", (HttpRequest request, System.Text.Json.JsonElement body) =>
        {
            if (Drive(request) is not { } files) return Fail(401, "Invalid Credentials");
            var item = Describe(new Item(), body);
            files[item.Id] = item;
            return Results.Json(new { id = item.Id });
        });

        g.MapPost("/upload/drive/v3/files", async (HttpRequest request, string? uploadType) =>
        {
            if (Drive(request) is not { } files) return Fail(401, "Invalid Credentials");
            // Only uploadType=multipart is accepted here. Drive also takes media and resumable
            // uploads.
            if (uploadType != "multipart" || !MediaTypeHeaderValue.TryParse(request.ContentType, out var type) || type.Boundary.Length == 0)
                return Fail(400, "Media type not supported; use uploadType=multipart with multipart/related.");
            var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(type.Boundary).ToString(), request.Body);
            // Each section is read before the next one, which drains it.
            var meta = await reader.ReadNextSectionAsync();
            var item = meta is null ? null : Describe(new Item(), await System.Text.Json.JsonSerializer.DeserializeAsync<System.Text.Json.JsonElement>(meta.Body));
            var media = await reader.ReadNextSectionAsync();
            if (item is null || media is null) return Fail(400, "Multipart body needs metadata and media.");
            using var content = new MemoryStream();
            await media.Body.CopyToAsync(content);
            item.Content = content.ToArray();
            if (media.ContentType is { Length: > 0 } mime && item.MimeType == "application/octet-stream") item.MimeType = mime;
            files[item.Id] = item;
            return Results.Json(new { id = item.Id });
        });

        g.MapGet("/drive/v3/files/{id}", (HttpRequest request, string id, string? alt) =>
        {
            if (Drive(request) is not { } files) return Fail(401, "Invalid Credentials");
            if (!files.TryGetValue(id, out var item)) return Fail(404, "File not found: " + id);
            return alt == "media" ? Results.Bytes(item.Content ?? [], item.MimeType) : Results.Json(Shape(item));
        });

        g.MapDelete("/drive/v3/files/{id}", (HttpRequest request, string id) =>
        {
            if (Drive(request) is not { } files) return Fail(401, "Invalid Credentials");
            // Only the one item is removed, and files that list it as a parent stay. Drive deletes
            // a folder's descendants along with it.
            return files.TryRemove(id, out _) ? Results.NoContent() : Fail(404, "File not found: " + id);
        });
    }

    static Item Describe(Item item, System.Text.Json.JsonElement meta)
    {
        item.Name = NetGsmStub.Str(meta, "name");
        if (NetGsmStub.Str(meta, "mimeType") is { Length: > 0 } mime) item.MimeType = mime;
        if (meta.ValueKind == System.Text.Json.JsonValueKind.Object && meta.TryGetProperty("parents", out var parents)
            && parents.ValueKind == System.Text.Json.JsonValueKind.Array)
            item.Parents = parents.EnumerateArray().Select(p => p.ToString()).ToList();
        return item;
    }
}
