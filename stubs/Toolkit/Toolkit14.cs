// Stand-in for the maker's Toolkit14 library: a small working replacement with only the members the
// program calls. Its cloud calls go over HTTP to cloud.toolkit.example, which stubs/CloudStandIn serves.
using System.SystemExtension;
using consoletasks;
using Newtonsoft.Json;

namespace dalnefen.Toolkit14;

internal static class Cloud
{
    public const string Base = "https://cloud.toolkit.example";
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static async Task<string?> SendAsync(HttpMethod method, string pathAndQuery, string? body = null)
    {
        using var request = new HttpRequestMessage(method, Base + pathAndQuery);
        if (body != null) request.Content = new StringContent(body);
        using var response = await Http.SendAsync(request);
        return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
    }

    public static string E(string s) => Uri.EscapeDataString(s ?? "");
}

public interface IGlobalCache
{
    Task<string?> GetStringAsync(string key);
    Task<bool> SetStringAsync(string key, string value, TimeSpan expiry);
    Task<bool> DeleteAsync(string key);
}

/// <summary>The cache shared by every run, kept by the cloud's cache service.</summary>
public class GCPGlobalCache : IGlobalCache
{
    public Task<string?> GetStringAsync(string key) => Cloud.SendAsync(HttpMethod.Get, $"/api/cache?key={Cloud.E(key)}");

    public async Task<bool> SetStringAsync(string key, string value, TimeSpan expiry) =>
        await Cloud.SendAsync(HttpMethod.Post, $"/api/cache?key={Cloud.E(key)}&ttl={(long)expiry.TotalSeconds}", value) == "true";

    public async Task<bool> DeleteAsync(string key) => await Cloud.SendAsync(HttpMethod.Delete, $"/api/cache?key={Cloud.E(key)}") == "true";
}

public class SetttingsGroup
{
    public Dictionary<string, string> RuntimeSettings { get; set; } = new();
}

public static class ServiceBusService
{
    /// <summary>Queues the values as a JSON message; with throwOnError false a failed send is only logged.</summary>
    public static async Task EnqueuePOST(string queue, Dictionary<string, string> values, bool throwOnError = true)
    {
        try
        {
            if (await Cloud.SendAsync(HttpMethod.Post, $"/api/queue?name={Cloud.E(queue)}", values.ToJSONString()) == null)
                throw new HttpRequestException($"enqueue {queue} failed");
        }
        catch (Exception) when (!throwOnError)
        {
            Console.WriteLine($"enqueue {queue} failed");
        }
    }
}

public class UserProfileItem
{
    public string Payload { get; set; }
}

public class MovieBasic
{
    public string IMDbId { get; set; }
    public string Title { get; set; }
    public int Year { get; set; }
}

public static class IMDbMather
{
    /// <summary>Finds a title by its IMDb id, or else by text such as "Title 2019".</summary>
    public static async Task<MovieBasic?> GetMovieBasicAsync(string? text, string? imdbId = null)
    {
        var json = imdbId.IsNotEmptyItems()
            ? await Cloud.SendAsync(HttpMethod.Get, $"/api/imdb/title?id={Cloud.E(imdbId!)}")
            : await Cloud.SendAsync(HttpMethod.Get, $"/api/imdb/search?q={Cloud.E(text!)}");
        var o = json.FromJSONObject<Newtonsoft.Json.Linq.JObject>();
        return o == null ? null : new MovieBasic { IMDbId = (string)o["IMDbID"], Title = (string)o["Title"], Year = (int?)o["Year"] ?? 0 };
    }
}

public class IMDbIDMovieStatus
{
    public string IMDbID { get; set; }
    public string Title { get; set; }
    public string[] FileNames { get; set; }
}

public class IMDbIDEpisodeStatus
{
    public string IMDbID { get; set; }
    public string Title { get; set; }
    public int Season { get; set; }
    public int Episode { get; set; }
    public bool Available { get; set; }
    public bool Fullfilled { get; set; }
    public string[] FileNames { get; set; }
}

/// <summary>The files the cloud's catalogue lists for a title, with their access entries.</summary>
public class WatchProvider
{
    public async Task<TheFile[]?> GetFilesAsync(string imdbId) =>
        (await Cloud.SendAsync(HttpMethod.Get, $"/api/watch/files?imdbId={Cloud.E(imdbId)}")).FromJSONObject<TheFile[]>();
}

public static class CDNLoader
{
    /// <summary>Asks the CDN service how a source is reached; the answer is JSON with Source and Link.</summary>
    public static Task<string?> GetCDNLinkAsync(bool keepLinkRequestHeaders, bool skipSharePoint, bool preferHighSpeed, string rid, string uri, string mode) =>
        Cloud.SendAsync(HttpMethod.Get, $"/api/cdn/link?uri={Cloud.E(uri)}&mode={Cloud.E(mode)}&rid={Cloud.E(rid)}&keepLinkRequestHeaders={keepLinkRequestHeaders}&skipSharePoint={skipSharePoint}&preferHighSpeed={preferHighSpeed}");
}

public class ApplicationInsights
{
    /// <summary>Runs a query on the cloud's query service; the rows come back as objects named by the projected columns.</summary>
    public async Task<T[]> QueryAsync<T>(string query) =>
        (await Cloud.SendAsync(HttpMethod.Post, "/api/query", query)).FromJSONObject<T[]>() ?? [];
}

public class MediaProfile
{
    public string Link { get; set; }
    public long Size { get; set; }
    public string ContentType { get; set; }
    public string Container { get; set; }
}

public static class Utils
{
    /// <summary>Reads the head of the media behind the link and hands its profile to the cloud; null when the link gives no media.</summary>
    public static async Task<MediaProfile?> GenerateMediaProfileAsync(string link, bool readWhole)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, link);
        if (!readWhole) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 4095);
        using var response = await Cloud.Http.SendAsync(request);
        if (!response.IsSuccessStatusCode) return null;
        var bytes = await response.Content.ReadAsByteArrayAsync();
        var container = bytes.Length >= 8 && System.Text.Encoding.ASCII.GetString(bytes, 4, 4) == "ftyp" ? "mp4"
            : bytes.Length >= 4 && bytes[0] == 0x1A && bytes[1] == 0x45 && bytes[2] == 0xDF && bytes[3] == 0xA3 ? "matroska" : null;
        if (container == null) return null;
        var size = response.Content.Headers.ContentRange?.Length ?? response.Content.Headers.ContentLength ?? bytes.Length;
        var profile = new MediaProfile { Link = link, Size = size, ContentType = response.Content.Headers.ContentType?.MediaType, Container = container };
        if (await Cloud.SendAsync(HttpMethod.Post, "/api/mediaprofile", profile.ToJSONString()) == null)
            throw new HttpRequestException("storing the media profile failed");
        return profile;
    }
}
