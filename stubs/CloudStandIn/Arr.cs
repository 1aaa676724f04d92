// Stand-in for Sonarr and Radarr (their v3 HTTP APIs, API key checked) at any host and port that has a data file.
// Inputs: sonarr/HOST_PORT.json {"apiKey":..,"profiles":[..],"rootfolders":[..],"series":[..],"lookup":[..]},
// radarr/HOST_PORT.json {"apiKey":..,"movies":[..]}.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

class Arr : IModule
{
    // "sonarr/HOST_PORT" or "radarr/HOST_PORT" -> that instance's data, read from the data folder on first use
    readonly ConcurrentDictionary<string, JsonObject> instances = new();

    public async Task<IResult?> Route(HttpContext ctx, string host, int port, string path)
    {
        var req = ctx.Request;
        if (!path.StartsWith("/api/v3/")) return null;
        var name = new[] { "sonarr", "radarr" }.Select(k => $"{k}/{host}_{port}").FirstOrDefault(k => instances.ContainsKey(k) || File.Exists(Path.Join(S.Dir, k + ".json")));
        if (name == null) return null;
        var data = instances.GetOrAdd(name, k => S.Read(k + ".json")!.AsObject());
        if (req.Headers["X-Api-Key"].ToString() != (string?)data["apiKey"]) return Results.Unauthorized();

        var body = req.Method is "POST" or "PUT" ? JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) : null;
        var parts = path["/api/v3/".Length..].Split('/');
        var key = parts[0] == "movie" ? "movies" : "series";
        var list = data[key] as JsonArray ?? (JsonArray)(data[key] = new JsonArray());
        JsonNode? Find(string id) => list.FirstOrDefault(c => (int?)c!["id"] == int.Parse(id));
        lock (data)
        {
            switch (req.Method, parts[0], parts.Length > 1 ? parts[1] : null)
            {
                case ("GET", "qualityprofile", null): return S.Json(data["profiles"] ?? new JsonArray());
                case ("GET", "rootfolder", null): return S.Json(data["rootfolders"] ?? new JsonArray());
                case ("GET", "series", "lookup"):
                    var term = req.Query["term"].ToString();
                    // The lookup term is matched as a case-insensitive substring of the titles in
                    // the data file's lookup list. Sonarr instead searches its online metadata
                    // source.
                    return S.Json((data["lookup"] as JsonArray ?? []).Where(c => ((string?)c!["title"] ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)));
                case ("GET", "series" or "movie", null): return S.Json(list);
                case ("GET", "series" or "movie", var id): return Find(id) is { } one ? S.Json(one) : Results.NotFound();
                case ("POST", "series", null):
                    body!["id"] = list.Select(c => (int?)c!["id"] ?? 0).DefaultIfEmpty().Max() + 1;
                    list.Add(body);
                    return Results.Text(body.ToJsonString(), "application/json", statusCode: 201);
                case ("PUT", "series", var id) when Find(id) is { } old:
                    body!["id"] = int.Parse(id);
                    list[list.IndexOf(old)] = body;
                    return Results.Text(body.ToJsonString(), "application/json", statusCode: 202);
                case ("DELETE", "movie", var id) when Find(id) is { } gone:
                    list.Remove(gone);
                    return Results.Ok();
            }
        }
        return Results.NotFound();
    }

    public object State() => instances.ToDictionary(e => e.Key, e => e.Value);

    public void Reset() => instances.Clear();
}
