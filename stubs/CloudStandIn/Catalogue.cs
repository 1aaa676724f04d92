// The catalogue of the maker's cloud: the title status service (which titles or episodes have files, in the
// source or in a runtime config, for a user) and the files of a title, with their access entries.
using System.Text.Json.Nodes;

/// <summary>
/// status/movies.json and status/episodes.json hold rows {IMDbID, Title, Season, Episode, FileNames, Available,
/// Fullfilled, RuntimeConfigID (none: the catalogue's; one: what that runtime config holds), UserID, New}; the
/// service answers the rows of the posted ids (all when none are posted) that match the query: runtimeConfigId,
/// userId, onlyReturnsNew, onlyReturnsFullfilled (Fullfilled, or has files), and only rows with files unless allEpisodes
/// (null for a runtime config that holds none of them); watch/files.json the files
/// [{IMDbID, FileName, Size, Entries: [{Uri}]}].
/// </summary>
class Catalogue : IModule
{
    public async Task<IResult?> Route(HttpContext ctx, string host, int port, string path)
    {
        var q = ctx.Request.Query;
        switch (path)
        {
            case "/api/AAA/GetMoviesStatus" or "/api/AAA/GetTVShowStatus" when ctx.Request.Method == "POST":
                var ids = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())!.AsArray().Select(c => (string?)c).ToHashSet();
                var rows = S.Read(path.EndsWith("MoviesStatus") ? "status/movies.json" : "status/episodes.json")?.AsArray() ?? [];
                bool On(string name) => bool.TryParse(q[name], out var b) && b;
                bool Has(JsonNode r) => r["FileNames"] is JsonArray { Count: > 0 };
                var hits = rows.Where(r =>
                    (ids.Count == 0 || ids.Contains((string?)r!["IMDbID"]))
                    && ((string?)r!["RuntimeConfigID"] ?? "") == q["runtimeConfigId"].ToString()
                    && (q["userId"].Count == 0 || (string?)r["UserID"] == q["userId"])
                    && (!On("onlyReturnsNew") || (bool?)r["New"] == true)
                    && (!On("onlyReturnsFullfilled") || ((bool?)r["Fullfilled"] ?? Has(r)))
                    && (On("allEpisodes") || Has(r))).ToArray();
                // a runtime config that holds none of them yet is answered with null
                return S.Json(hits.Length == 0 && q["runtimeConfigId"].Count > 0 ? null! : hits);
            case "/api/watch/files":
                return S.Json((S.Read("watch/files.json")?.AsArray() ?? []).Where(f => (string?)f!["IMDbID"] == q["imdbId"]).ToArray());
        }
        return null;
    }

    public object State() => new { };

    public void Reset() { }
}
