// Stand-in for the maker's Sonarr/Radarr client (dalnefen.Toolkit14.Sonarr): only the members the program
// calls, speaking Sonarr's and Radarr's v3 HTTP APIs with the API key to the host and port given.
using System.SystemExtension;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dalnefen.Toolkit14.Sonarr
{
    public class SonarrProfile
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class SonarrSeries
    {
        public int id { get; set; }
        public string title { get; set; }
        public int year { get; set; }
        public int tvdbId { get; set; }
        public string imdbId { get; set; }
        public string titleSlug { get; set; }
        [JsonProperty("qualityProfileId")]
        public int profileId { get; set; }
        public bool monitored { get; set; }
        public string rootFolderPath { get; set; }
        public JArray seasons { get; set; }
    }

    public class RadarrMovie
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public int Year { get; set; }
        public override string ToString() => $"{Id} {Title} ({Year})";
    }

    internal class ArrClient
    {
        readonly HttpClient http = new();

        public ArrClient(string host, string apiKey, int port)
        {
            http.BaseAddress = new Uri($"http://{host}:{port}/api/v3/");
            http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
        }

        public async Task<T> GetAsync<T>(string path) => (await http.GetStringAsync(path)).FromJSONObject<T>();

        public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null) request.Content = new StringContent(body.ToJSONString(), System.Text.Encoding.UTF8, "application/json");
            var response = await http.SendAsync(request);
            return response.EnsureSuccessStatusCode();
        }
    }

    public class SonarrService
    {
        readonly ArrClient client;

        public SonarrService() : this("sonarr.example", "SONARR_API_KEY", 8989) { }

        public SonarrService(string host, string apiKey, int port) => client = new ArrClient(host, apiKey, port);

        public Task<SonarrProfile[]> GetAllProfileAsync() => client.GetAsync<SonarrProfile[]>("qualityprofile");

        public Task<SonarrSeries[]> GetAllAsync() => client.GetAsync<SonarrSeries[]>("series");

        /// <summary>Looks the title up and returns the result with that IMDb id; null when none has it.</summary>
        public async Task<SonarrSeries?> SearchAsync(string title, string imdbId) =>
            (await client.GetAsync<SonarrSeries[]>("series/lookup?term=" + Uri.EscapeDataString(title)))?.FirstOrDefault(c => c.imdbId == imdbId);

        /// <summary>Adds the series, monitored, and asks Sonarr to search for its missing episodes.</summary>
        public async Task AddToWatchlistAsync(SonarrSeries series)
        {
            var body = JObject.FromObject(series);
            body["monitored"] = true;
            body["rootFolderPath"] = series.rootFolderPath ?? (await client.GetAsync<JArray>("rootfolder")).FirstOrDefault()?["path"];
            body["addOptions"] = new JObject { ["searchForMissingEpisodes"] = true };
            await client.SendAsync(HttpMethod.Post, "series", body);
        }

        /// <summary>Sets the series and all its seasons monitored.</summary>
        public async Task MonitorAllAsync(int id)
        {
            var series = await client.GetAsync<JObject>($"series/{id}");
            series["monitored"] = true;
            foreach (var season in series["seasons"] as JArray ?? new JArray()) season["monitored"] = true;
            await client.SendAsync(HttpMethod.Put, $"series/{id}", series);
        }
    }

    public class RadarrService
    {
        readonly ArrClient client;

        public RadarrService(string host, string apiKey, int port) => client = new ArrClient(host, apiKey, port);

        public Task<RadarrMovie[]> GetAllMoviesAsync() => client.GetAsync<RadarrMovie[]>("movie");

        public async Task<bool> DeleteAsync(int id) => (await client.SendAsync(HttpMethod.Delete, $"movie/{id}")).IsSuccessStatusCode;
    }
}
