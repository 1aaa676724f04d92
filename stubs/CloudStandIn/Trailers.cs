// Test stand-in, not the real services: it stands in for the maker's mail and host services (cloud.toolkit.example
// /api/mail, /api/hosts), the trailer store (/api/trailers) and YouTube as the YoutubeExplode package calls it
// (www.youtube.com sw.js_data, youtubei/v1/search, youtubei/v1/player, and the stream bytes on *.googlevideo.com).
// Inputs: hosts/CAPABILITY.json (the active hosts), trailers/ID (trailers stored before the run),
// youtube/videos.json [{"id":"11 chars","title":"...","file":"name under youtube/"}, ...].
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

class Trailers : IModule
{
    const string Channel = "UCstandinchannel00000000";
    readonly ConcurrentQueue<string> mails = new();
    readonly ConcurrentDictionary<string, (string VideoId, byte[] Bytes)> trailers = new();

    public async Task<IResult?> Route(HttpContext ctx, string host, int port, string path)
    {
        var req = ctx.Request;
        string Q(string name) => req.Query[name].ToString();
        async Task<JsonNode?> Body() => JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync());
        switch (host, path)
        {
            case ("cloud.toolkit.example", "/api/mail") when req.Method == "POST":
                mails.Enqueue(await new StreamReader(req.Body).ReadToEndAsync());
                return Results.Text("true");
            case ("cloud.toolkit.example", "/api/hosts"):
                return S.DataFile("hosts", Q("capability") + ".json");
            case (_, "/api/trailers"):
                if (req.Method == "POST")
                {
                    using var body = new MemoryStream();
                    await req.Body.CopyToAsync(body);
                    trailers[Q("id")] = (Q("videoId"), body.ToArray());
                    return Results.Text("true");
                }
                return trailers.TryGetValue(Q("id"), out var t) ? Results.Bytes(t.Bytes, "video/mp4") : S.DataFile("trailers", Q("id"));
            case ("www.youtube.com", "/sw.js_data"):
                // the client reads the visitor data at [0][2][0][0][13]
                var visitor = new JsonArray(Enumerable.Range(0, 13).Select(_ => (JsonNode?)null).Append(Guid.NewGuid().ToString("N")).ToArray());
                return Results.Text(")]}'" + new JsonArray(new JsonArray(null, null, new JsonArray(new JsonArray(visitor)))).ToJsonString(), "application/json");
            case ("www.youtube.com", "/youtubei/v1/search"):
                // A video matches only if its title holds every query word, ignoring case. There
                // is no ranking, paging or channel or playlist result, unlike YouTube search.
                var words = ((string?)(await Body())!["query"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return S.Json(new
                {
                    contents = Videos().Where(v => words.All(w => ((string?)v["title"] ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)))
                        .Select(v => new
                        {
                            videoRenderer = new
                            {
                                videoId = (string?)v["id"],
                                title = new { simpleText = (string?)v["title"] },
                                longBylineText = new { runs = new[] { new { text = "Stand-in", navigationEndpoint = new { browseEndpoint = new { browseId = Channel } } } } },
                            }
                        })
                });
            case ("www.youtube.com", "/youtubei/v1/player"):
                var id = (string?)(await Body())!["videoId"];
                if (Bytes(id) is not { } bytes) return S.Json(new { playabilityStatus = new { status = "ERROR", reason = "Video unavailable" } });
                return S.Json(new
                {
                    playabilityStatus = new { status = "OK" }, // one muxed format; bitrate is required, and with no duration known it is the clip's bits
                    videoDetails = new { videoId = id },
                    streamingData = new
                    {
                        formats = new[]
                        {
                            new
                            {
                                // This offers only one muxed itag 18 stream with a plain URL.
                                // YouTube's player response lists several muxed and adaptive
                                // formats.
                                itag = 18, url = $"https://rr1---sn-standin.googlevideo.com/videoplayback?id={id}&ratebypass=yes",
                                mimeType = "video/mp4; codecs=\"avc1.42001E, mp4a.40.2\"", bitrate = bytes.Length * 8L,
                                contentLength = bytes.Length.ToString(), qualityLabel = "360p",
                            }
                        }
                    }
                });
            case (var h, "/videoplayback") when h.EndsWith(".googlevideo.com"):
                if (Bytes(Q("id")) is not { } all) return Results.NotFound();
                var range = Q("range").Split('-');
                if (range.Length != 2) return Results.Bytes(all, "video/mp4");
                int from = int.Parse(range[0]), to = Math.Min(int.Parse(range[1]), all.Length - 1);
                return Results.Bytes(all[from..(to + 1)], "video/mp4");
        }
        return null;
    }

    static IEnumerable<JsonNode> Videos() => S.Read("youtube/videos.json")?.AsArray().OfType<JsonNode>() ?? [];

    static byte[]? Bytes(string? id) =>
        Videos().FirstOrDefault(v => (string?)v["id"] == id) is { } v ? File.ReadAllBytes(Path.Join(S.Dir, "youtube", (string)v["file"]!)) : null;

    public object State() => new { mails, trailers = trailers.ToDictionary(e => e.Key, e => new { videoId = e.Value.VideoId, bytes = e.Value.Bytes.Length }) };

    public void Reset()
    {
        mails.Clear();
        trailers.Clear();
    }
}
