// Test stand-in, not the real services: it stands in for the servers the program talks to -- the maker's cloud
// services (settings groups, index files, media index, cache, queue, agent, IMDb titles, word service) and, as they
// are added, the OneDrive/Google/Sonarr/... hosts. Hosts are served by name through a proxy: an HTTP proxy port and a
// CONNECT port that answers TLS with a per-host certificate signed by a CA made at start. SQL Server: SqlServer.cs.
// Start: dotnet run --project stubs/CloudStandIn -- DATA_DIR [HTTP_PORT=8880] [CONNECT_PORT=8881] [SQL_PORT=8882]
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Server.Kestrel.Https;

var dataDir = S.Dir = Path.GetFullPath(args[0]);
int httpPort = args.Length > 1 ? int.Parse(args[1]) : 8880, connectPort = args.Length > 2 ? int.Parse(args[2]) : 8881;
S.SqlPort = args.Length > 3 ? int.Parse(args[3]) : 8882;

// stores (thread-safe, in memory)
var cache = new ConcurrentDictionary<string, (string Value, DateTime? Expires)>();
var index = new ConcurrentDictionary<string, string>();
var pushed = new ConcurrentDictionary<string, string>();
var queues = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
var agent = new ConcurrentQueue<object>();
var calls = new ConcurrentQueue<string>();
var agentCount = 0;
// the services of other hosts, each a class of its own file that implements IModule
var modules = typeof(IModule).Assembly.GetTypes().Where(t => t.IsClass && typeof(IModule).IsAssignableFrom(t))
    .Select(t => (IModule)Activator.CreateInstance(t)!).ToArray();

// CA made at start, leaf certificates per host name
using var caKey = RSA.Create(2048);
var caReq = new CertificateRequest("CN=CloudStandIn Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
Directory.CreateDirectory(dataDir);
File.WriteAllText(Path.Join(dataDir, "ca.pem"), ca.ExportCertificatePem() + "\n");
var leaves = new ConcurrentDictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
X509Certificate2 Leaf(string host) => leaves.GetOrAdd(host, h =>
{
    using var key = RSA.Create(2048);
    var req = new CertificateRequest("CN=" + h, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    if (IPAddress.TryParse(h, out var ip)) san.AddIpAddress(ip); else san.AddDnsName(h);
    req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    using var cert = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(12));
    using var withKey = cert.CopyWithPrivateKey(key);
    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null); // Linux: Kestrel needs a PKCS12-loaded key
});

var builder = WebApplication.CreateBuilder();
builder.Configuration["Logging:LogLevel:Default"] = "Warning";
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, httpPort);
    k.Listen(IPAddress.Loopback, connectPort, lo =>
    {
        lo.Use(next => async conn =>
        {
            var input = conn.Transport.Input;
            string head;
            while (true)
            {
                var r = await input.ReadAsync();
                var bytes = r.Buffer.ToArray();
                var end = bytes.AsSpan().IndexOf("\r\n\r\n"u8);
                if (end >= 0) { head = Encoding.ASCII.GetString(bytes, 0, end); input.AdvanceTo(r.Buffer.GetPosition(end + 4)); break; }
                if (r.IsCompleted) return;
                input.AdvanceTo(r.Buffer.Start, r.Buffer.End);
            }
            var parts = head.Split('\n')[0].Trim().Split(' ');
            // Unlike a general proxy, this port only tunnels CONNECT. The tunnel ends in this
            // process's own TLS instead of being relayed to the named host.
            if (parts.Length < 2 || parts[0] != "CONNECT")
            {
                await conn.Transport.Output.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
                return;
            }
            var colon = parts[1].LastIndexOf(':');
            conn.Items["host"] = colon > 0 ? parts[1][..colon] : parts[1];
            // A CONNECT target without a port is taken as port 443 here, whereas the HTTP standard
            // requires the authority form host:port.
            conn.Items["port"] = colon > 0 ? int.Parse(parts[1][(colon + 1)..]) : 443;
            await conn.Transport.Output.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
            await next(conn);
        });
        // Each host gets a certificate from the CA made at start rather than the real host's
        // publicly trusted one, so clients must trust ca.pem from the data folder for TLS to
        // succeed.
        lo.UseHttps(new HttpsConnectionAdapterOptions { ServerCertificateSelector = (conn, name) => Leaf(name ?? (string)conn!.Items["host"]!) });
    });
});
var app = builder.Build();

app.Run(async ctx =>
{
    var items = ctx.Features.Get<IConnectionItemsFeature>()?.Items;
    var host = (items?.TryGetValue("host", out var h) == true ? (string)h! : ctx.Request.Host.Host).ToLowerInvariant();
    var port = items?.TryGetValue("port", out var p) == true ? (int)p! : ctx.Request.Host.Port ?? 80;
    var path = ctx.Request.Path.Value ?? "/";
    calls.Enqueue($"{ctx.Request.Method} {ctx.Request.Scheme}://{host}{path}{ctx.Request.QueryString}");
    await (await Route(ctx, host, port, path)).ExecuteAsync(ctx);
});
await app.StartAsync();
Console.WriteLine("ready");
await app.WaitForShutdownAsync();

// All routing: one switch on (host, path); host names and ports are as the program sends them.
async Task<IResult> Route(HttpContext ctx, string host, int port, string path)
{
    var req = ctx.Request; var m = req.Method;
    string Q(string name) => req.Query[name].ToString();
    async Task<string> Body() => await new StreamReader(req.Body).ReadToEndAsync();
    foreach (var x in modules)
        if (await x.Route(ctx, host, port, path) is { } answer) return answer;
    switch (host, path)
    {
        case (_, "/_standin/state"):
            return Json(new
            {
                cache = cache.Where(e => Live(e.Key)).ToDictionary(e => e.Key, e => e.Value.Value),
                index = new SortedDictionary<string, string>(index, StringComparer.Ordinal),
                pushed, queues, agent, calls,
                modules = modules.ToDictionary(x => x.GetType().Name, x => x.State()),
            });
        case (_, "/_standin/reset") when m == "POST":
            cache.Clear(); index.Clear(); pushed.Clear(); queues.Clear(); agent.Clear(); calls.Clear(); agentCount = 0;
            foreach (var x in modules) x.Reset();
            return Results.Text("true");
        case (_, "/api/getgroup"):
            return DataFile("groups", Q("id") + ".json");
        case (_, "/api/cache"):
            var ck = Q("key");
            if (m == "GET") return Live(ck) && cache.TryGetValue(ck, out var cv) ? Results.Text(cv.Value) : Results.NotFound();
            if (m == "POST")
            {
                DateTime? expires = int.TryParse(Q("ttl"), out var ttl) && ttl > 0 ? DateTime.UtcNow.AddSeconds(ttl) : null;
                cache[ck] = (await Body(), expires);
                return Results.Text("true");
            }
            if (m == "DELETE") return Results.Text(Live(ck) && cache.TryRemove(ck, out _) ? "true" : "false");
            break;
        case (_, "/api/index"):
            var ik = Q("key");
            if (m == "GET") return Json(index.Where(e => e.Key == ik || e.Key.StartsWith(ik + "_", StringComparison.Ordinal)).OrderBy(e => e.Key, StringComparer.Ordinal).Select(e => new { e.Key, e.Value }));
            if (m == "POST") { index[ik] = await Body(); return Results.Text("true"); }
            if (m == "DELETE") return Results.Text(index.TryRemove(ik, out _) ? "true" : "false");
            break;
        case (_, "/api/mediaindex") when m == "POST":
            pushed[Q("name")] = await Body();
            return Results.Text("true");
        case (_, "/api/queue") when m == "POST":
            queues.GetOrAdd(Q("name"), _ => new()).Enqueue(await Body());
            return Results.Text("true");
        case (_, "/api/platform/websites/invokeagent"):
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(Q("pipe_text_base64")));
            agent.Enqueue(new { agent = Q("agent_name"), text });
            return Json(new { agent = Q("agent_name"), text, count = Interlocked.Increment(ref agentCount) });
        case (_, "/api/imdb/title"):
            return Titles().FirstOrDefault(t => (string?)t!["IMDbID"] == Q("id")) is { } title ? Json(title) : Results.NotFound();
        case (_, "/api/imdb/search"):
            var qt = Q("q").Trim();
            var ym = System.Text.RegularExpressions.Regex.Match(qt, @"^(.*?)\s*\(?(\d{4})\)?$");
            return Titles().Where(t => Same(t!["Title"], qt) || ym.Success && Same(t!["Title"], ym.Groups[1].Value) && (int?)t!["Year"] == int.Parse(ym.Groups[2].Value))
                .OrderByDescending(t => (long?)t!["NumVotes"] ?? 0).FirstOrDefault() is { } found ? Json(found) : Results.NotFound();
        case ("wordhub.example", "/api/System/PreCacheWordExplanations"):
            var auth = req.Headers.Authorization.ToString();
            return Json(new
            {
                parameters = req.Query.ToDictionary(e => e.Key, e => e.Value.ToString()),
                authorized = auth.StartsWith("Bearer ") && auth.Length > 7,
                count = req.Query.Count,
            });
        case (_, var dl) when dl.StartsWith("/dl/files/tsv/"):
            var rel = dl["/dl/files/tsv/".Length..];
            const string pushedPrefix = "ixrevik_utils_getmediaindexvaluebyid_";
            if (rel.StartsWith(pushedPrefix) && rel.EndsWith("/0.json"))
            {
                // pushed media index beats tsv/ files; [] when neither has it
                if (pushed.TryGetValue(rel[pushedPrefix.Length..^"/0.json".Length], out var json)) return Json(new[] { new { JSON = json } });
                if (!File.Exists(Path.Join(dataDir, "tsv", rel))) return Json(Array.Empty<object>());
            }
            return DataFile("tsv", rel);
    }
    // www fallback: DATA_DIR/www/{host}{path}[?query]
    if (m != "GET") return Results.NotFound();
    return DataFile("www", host + (path.EndsWith('/') ? path + "index.html" : path) + req.QueryString);
}

bool Live(string key)
{
    if (cache.TryGetValue(key, out var e) && e.Expires <= DateTime.UtcNow) cache.TryRemove(KeyValuePair.Create(key, e));
    return cache.ContainsKey(key);
}
IResult DataFile(string folder, string rel) => S.DataFile(folder, rel);
IEnumerable<JsonNode?> Titles() => S.Titles();
static bool Same(JsonNode? node, string text) => string.Equals((string?)node, text.Trim(), StringComparison.OrdinalIgnoreCase);
IResult Json(object value) => S.Json(value);

/// <summary>The service of some hosts: answers a request it serves (null otherwise), shows and clears what it holds.</summary>
interface IModule
{
    Task<IResult?> Route(HttpContext ctx, string host, int port, string path);
    object State();
    void Reset();
}

/// <summary>What the services share: the data folder and JSON answers.</summary>
static class S
{
    public static string Dir = "";
    public static int SqlPort;
    static readonly JsonSerializerOptions jsonOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult DataFile(string folder, string rel)
    {
        var file = Path.Join(Dir, folder, rel);
        if (!File.Exists(file)) return Results.NotFound();
        var type = Path.GetExtension(file) switch { ".html" => "text/html", ".json" => "application/json", _ => "application/octet-stream" };
        return Results.Bytes(File.ReadAllBytes(file), type);
    }

    /// <summary>A JSON input file of the data folder, or null when there is none.</summary>
    public static JsonNode? Read(string rel)
    {
        var file = Path.Join(Dir, rel);
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
    }

    public static IEnumerable<JsonNode?> Titles() => Read("imdb/titles.json")?.AsArray() ?? [];

    public static IResult Json(object value) => Results.Text(JsonSerializer.Serialize(value, jsonOptions), "application/json");
}
