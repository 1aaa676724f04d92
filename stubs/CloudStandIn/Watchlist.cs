// Test stand-in, not the real services: stands in for the maker's IMDb account service on cloud.toolkit.example
// (/api/spimdb/account, /login, /home, /watchlist) and for the availability tracker (tracker.example,
// aval.player.example). The account is DATA_DIR/spimdb/account.json: {"login":..,"password":..,"watchlist":["tt1",..]};
// a right login gets a session token; the watchlist starts from the file and keeps what is added until Reset.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

class Watchlist : IModule
{
    readonly ConcurrentDictionary<string, string> sessions = new(), availability = new();
    readonly object gate = new();
    List<string>? watchlist;

    public async Task<IResult?> Route(HttpContext ctx, string host, int port, string path)
    {
        var q = ctx.Request.Query;
        if (host is "tracker.example" or "aval.player.example" && path == "/api/TrackAvailability")
        {
            availability[q["source"].ToString()] = q["status"].ToString();
            return Results.Text("true");
        }
        if (host != "cloud.toolkit.example" || !path.StartsWith("/api/spimdb/")) return null;
        if (S.Read("spimdb/account.json") is not { } account) return Results.NotFound();
        lock (gate) watchlist ??= account["watchlist"]?.AsArray().Select(c => (string)c!).ToList() ?? [];
        var signedIn = sessions.ContainsKey(q["token"].ToString());
        switch (path)
        {
            case "/api/spimdb/account":
                return Results.Text((string?)account["login"]);
            case "/api/spimdb/login" when ctx.Request.Method == "POST":
                var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
                if ((string?)body?["login"] != (string?)account["login"] || (string?)body?["password"] != (string?)account["password"])
                    return Results.Unauthorized();
                var token = Guid.NewGuid().ToString("N");
                sessions[token] = (string)account["login"]!;
                return S.Json(new { Token = token });
            case "/api/spimdb/home" when signedIn:
                lock (gate)
                    return S.Json(new { List = bool.TryParse(q["includeWatchlist"], out var w) && w ? new[] { new { Id = "MyWatchlist", Value = watchlist.ToArray() } } : [] });
            case "/api/spimdb/watchlist" when signedIn && ctx.Request.Method == "POST":
                lock (gate)
                    if (!watchlist.Contains(q["id"].ToString())) watchlist.Add(q["id"].ToString());
                return Results.Text("true");
        }
        return signedIn ? Results.NotFound() : Results.Unauthorized();
    }

    public object State()
    {
        lock (gate) return new { sessions = sessions.Count, watchlist, availability };
    }

    public void Reset()
    {
        lock (gate) watchlist = null;
        sessions.Clear();
        availability.Clear();
    }
}
