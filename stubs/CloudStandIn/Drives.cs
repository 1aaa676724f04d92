// Stand-in for Microsoft sign-in (login.microsoftonline.com), OneDrive through the Graph drive API
// (graph.microsoft.com), Google sign-in (oauth2.googleapis.com) and Google Drive upload (www.googleapis.com).
// Sign-in hands out a token for the client id, which is the account; files are kept per account in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

class Drives : IModule
{
    record Stored(string Id, string Name, string[] Parents, byte[] Bytes);

    const string Root = "/v1.0/me/drive/root", DownloadHost = "onedrive-download.example";
    readonly ConcurrentDictionary<string, string> msTokens = new(), googleTokens = new();
    // OneDrive: account -> path -> file; Google Drive: account -> files in upload order
    readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Stored>> oneDrive = new();
    readonly ConcurrentDictionary<string, ConcurrentQueue<Stored>> google = new();

    public async Task<IResult?> Route(HttpContext ctx, string host, int port, string path)
    {
        var req = ctx.Request;
        switch (host)
        {
            case "login.microsoftonline.com" when path == "/common/oauth2/v2.0/token" && req.Method == "POST":
                return await SignIn(req, msTokens);
            case "oauth2.googleapis.com" when path == "/token" && req.Method == "POST":
                return await SignIn(req, googleTokens);
            case DownloadHost:
                return oneDrive.Values.SelectMany(d => d.Values).FirstOrDefault(f => "/" + f.Id == path) is { } dl
                    ? Results.Bytes(dl.Bytes, "application/octet-stream") : Results.NotFound();
            case "graph.microsoft.com" when path.StartsWith(Root):
                if (Account(req, msTokens) is not { } account) return Results.Unauthorized();
                var drive = oneDrive.GetOrAdd(account, _ => new(StringComparer.OrdinalIgnoreCase));
                if (path == Root + "/children" && req.Method == "GET")
                    return S.Json(new
                    {
                        value = drive.Keys.GroupBy(k => k.Split('/')[0], StringComparer.OrdinalIgnoreCase).Select(g =>
                            drive.TryGetValue(g.Key, out var file) ? Item(file) : new() { ["id"] = "folder:" + g.Key, ["name"] = g.Key, ["folder"] = new { childCount = g.Count() } }),
                    });
                if (!path.StartsWith(Root + ":/")) return Results.NotFound();
                var target = path[(Root.Length + 2)..];
                if (target.EndsWith(":/content") && req.Method == "PUT")
                {
                    target = target[..^":/content".Length].Trim('/');
                    var body = new MemoryStream();
                    await req.Body.CopyToAsync(body);
                    var parent = target.Contains('/') ? target[..target.LastIndexOf('/')] : "";
                    return S.Json(Item(drive[target] = new(Guid.NewGuid().ToString("N"), target.Split('/')[^1], [parent], body.ToArray())));
                }
                // Only stored files are found by path. A folder path such as "Shows" gives
                // itemNotFound here, whereas OneDrive returns the folder's driveItem.
                if (req.Method == "GET" && drive.TryGetValue(target.TrimEnd(':').Trim('/'), out var item)) return S.Json(Item(item));
                return Results.NotFound(new { error = new { code = "itemNotFound" } });
            case "www.googleapis.com" when path == "/upload/drive/v3/files" && req.Method == "POST":
                if (Account(req, googleTokens) is not { } owner) return Results.Unauthorized();
                // The uploadType query parameter is not read, and the body is always taken as
                // multipart with metadata first and content second. Google Drive instead chooses
                // media, multipart or resumable upload by that parameter.
                var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(req.ContentType).Boundary).Value!, req.Body);
                var metadata = JsonNode.Parse(await new StreamReader((await reader.ReadNextSectionAsync())!.Body).ReadToEndAsync())!;
                var bytes = new MemoryStream();
                await (await reader.ReadNextSectionAsync())!.Body.CopyToAsync(bytes);
                var stored = new Stored(Guid.NewGuid().ToString("N"), (string)metadata["name"]!,
                    metadata["parents"]?.AsArray().Select(p => (string)p!).ToArray() ?? [], bytes.ToArray());
                google.GetOrAdd(owner, _ => new()).Enqueue(stored);
                return S.Json(new { kind = "drive#file", id = stored.Id, name = stored.Name, parents = stored.Parents });
        }
        return null;
    }

    static async Task<IResult> SignIn(HttpRequest req, ConcurrentDictionary<string, string> tokens)
    {
        var form = await req.ReadFormAsync();
        string clientId = form["client_id"].ToString(), refreshToken = form["refresh_token"].ToString();
        // Any non-empty refresh token is accepted for any client id and handed back unchanged,
        // whereas Microsoft and Google check it. Their access tokens also expire, while these stay
        // valid until reset whatever expires_in says.
        if (form["grant_type"] != "refresh_token" || clientId == "" || refreshToken == "")
            return Results.BadRequest(new { error = "invalid_grant" });
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        tokens[token] = clientId;
        return S.Json(new { token_type = "Bearer", access_token = token, expires_in = 3600, refresh_token = refreshToken });
    }

    static string? Account(HttpRequest req, ConcurrentDictionary<string, string> tokens)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") && tokens.TryGetValue(auth[7..], out var account) ? account : null;
    }

    static Dictionary<string, object> Item(Stored f) => new()
    {
        ["id"] = f.Id, ["name"] = f.Name, ["size"] = f.Bytes.Length,
        ["@microsoft.graph.downloadUrl"] = $"https://{DownloadHost}/{f.Id}",
    };

    static object Entry(Stored f, string path) => new { path, size = f.Bytes.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(f.Bytes)) };

    public object State() => new
    {
        oneDrive = oneDrive.ToDictionary(d => d.Key, d => d.Value.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => Entry(f.Value, f.Key))),
        google = google.ToDictionary(d => d.Key, d => d.Value.Select(f => Entry(f, string.Join(",", f.Parents) + "/" + f.Name))),
    };

    public void Reset()
    {
        msTokens.Clear(); googleTokens.Clear(); oneDrive.Clear(); google.Clear();
    }
}
