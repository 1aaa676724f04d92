// Stand-in for the maker's query, media profile, finder and CDN link services, not the real ones: the query
// service evaluates the externaldata TSV form for real, the finder and per-file deletes take items off the
// no-profile list as served, and the CDN answers links to files of DATA_DIR/media.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

class Profiles : IModule
{
    const string NoProfile = "ixrevik_utils_noprofile_empty/0.tsv", PerFileDelete = "ixrevik_utils_noprofiledelete_";
    readonly ConcurrentDictionary<string, JsonNode?> profiles = new();
    readonly ConcurrentDictionary<string, bool> finderDeleted = new(), noProfileDeleted = new();

    // externaldata(c1: string, ...)[@'URL'] with (format='tsv') | project A=c1, ...
    static readonly Regex Query = new(@"^\s*externaldata\s*\((?<cols>[^)]*)\)\s*\[\s*@'(?<url>[^']*)'\s*\]\s*with\s*\(\s*format\s*=\s*'tsv'\s*\)\s*\|\s*project\s+(?<project>.+?)\s*$", RegexOptions.Singleline);

    public async Task<IResult?> Route(HttpContext ctx, string host, int port, string path)
    {
        var m = ctx.Request.Method;
        switch (host, path)
        {
            case ("cloud.toolkit.example", "/api/query") when m == "POST":
                return Evaluate(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            case ("cloud.toolkit.example", "/api/mediaprofile") when m == "POST":
                var profile = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
                profiles[(string?)profile?["Link"] ?? ""] = profile;
                return Results.Text("true");
            case ("mfunc.mediahub.example", "/api/users/any/api/finder/getregularlink") when m == "DELETE":
                finderDeleted[ctx.Request.Query["id"].ToString()] = true;
                return Results.Text("true");
            case ("gcp.media.example", var cdn) when cdn.StartsWith("/cdn/Drive/tls/"):
                var name = cdn["/cdn/Drive/tls/".Length..];
                return File.Exists(Path.Join(S.Dir, "media", name)) && !finderDeleted.ContainsKey(name)
                    ? Results.Text($"http://gcp.media.example/media/{Uri.EscapeDataString(name)}") : Results.NotFound();
            case ("gcp.media.example", var media) when media.StartsWith("/media/"):
                return S.DataFile("media", media["/media/".Length..]);
            case (_, "/dl/files/tsv/" + NoProfile):
                return Tsv(NoProfile) is { } list ? Results.Text(list) : Results.NotFound();
            case (_, var del) when del.StartsWith("/dl/files/tsv/" + PerFileDelete) && del.EndsWith("/0.tsv"):
                var file = del[("/dl/files/tsv/" + PerFileDelete).Length..^"/0.tsv".Length];
                var listed = Rows(Tsv(NoProfile)).Any(r => r.Contains(file));
                noProfileDeleted[file] = true;
                return Results.Text(listed ? "true" : "false");
        }
        return null;
    }

    /// <summary>An index file of DATA_DIR/tsv; the no-profile list without the rows deleted from it.</summary>
    string? Tsv(string rel)
    {
        var file = Path.Join(S.Dir, "tsv", rel);
        if (!File.Exists(file)) return null;
        var text = File.ReadAllText(file);
        return rel != NoProfile ? text : string.Concat(Rows(text).Where(r => !r.Any(noProfileDeleted.ContainsKey)).Select(r => string.Join('\t', r) + "\n"));
    }

    static IEnumerable<string[]> Rows(string? tsv) =>
        (tsv ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).Select(l => l.Split('\t'));

    IResult Evaluate(string query)
    {
        var q = Query.Match(query);
        if (!q.Success || !Uri.TryCreate(q.Groups["url"].Value, UriKind.Absolute, out var url) || !url.AbsolutePath.StartsWith("/dl/files/tsv/"))
            return Results.BadRequest("unsupported query");
        var columns = q.Groups["cols"].Value.Split(',').Select(c => c.Split(':')[0].Trim()).ToList();
        var project = q.Groups["project"].Value.Split(',').Select(p => p.Split('=').Select(s => s.Trim()).ToArray())
            .Select(p => (Name: p[0], Index: columns.IndexOf(p[^1]))).ToArray();
        if (project.Any(p => p.Index < 0)) return Results.BadRequest("unknown column");
        var tsv = Tsv(Uri.UnescapeDataString(url.AbsolutePath["/dl/files/tsv/".Length..]));
        if (tsv == null) return Results.BadRequest("no data at " + url);
        return S.Json(Rows(tsv).Select(r => project.ToDictionary(p => p.Name, p => p.Index < r.Length ? r[p.Index] : null)));
    }

    public object State() => new { profiles = profiles.Values, finderDeleted = finderDeleted.Keys, noProfileDeleted = noProfileDeleted.Keys };

    public void Reset()
    {
        profiles.Clear(); finderDeleted.Clear(); noProfileDeleted.Clear();
    }
}
