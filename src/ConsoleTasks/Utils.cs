using System.Net;
using dalnefen.Toolkit14;

namespace consoletasks
{
    /// <summary>
    /// Logging, progress, and the media index, queue, status and CDN calls the tasks share.
    /// </summary>
    static partial class Utils
    {
        public static bool CustomRealTimeMessageEnabled { get; set; }

        static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) };

        static string IndexUrl(string key) => $"https://{Consts.MFuncHostName}/api/index?key={Uri.EscapeDataString(key)}";

        public static void Log(string message)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        /// <summary>
        /// Progress from 0 to 1; printed only while real-time messages are on.
        /// </summary>
        public static void Progress(double value)
        {
            if (CustomRealTimeMessageEnabled) Console.WriteLine($"Progress: {value:P0}");
        }

        public static WebClient GetWebClient() => new WebClient();

        /// <summary>
        /// The media index entry of the key and the entries below it (keys that go on with "_").
        /// </summary>
        public static async Task<KeyValue[]> GetIndexAsync(string key) =>
            (await IndexUrl(key).GetUrlStringAsync()).FromJSONObject<KeyValue[]>() ?? [];

        public static async Task<bool> SaveIndexAsync(string key, string value) =>
            (await http.PostAsync(IndexUrl(key), new StringContent(value))).IsSuccessStatusCode;

        public static async Task<bool> DeleteIndexAsync(string key) =>
            await (await http.DeleteAsync(IndexUrl(key))).Content.ReadAsStringAsync() == "true";

        public static async Task<bool> PushMediaIndex(string name, string category, string json) =>
            (await http.PostAsync($"https://{Consts.MFuncHostName}/api/mediaindex?name={Uri.EscapeDataString(name)}&category={Uri.EscapeDataString(category)}", new StringContent(json))).IsSuccessStatusCode;

        public static async Task<bool> Enqueue(string queue, string payload) =>
            (await http.PostAsync($"https://{Consts.MFuncHostName}/api/queue?name={Uri.EscapeDataString(queue)}", new StringContent(payload))).IsSuccessStatusCode;

        /// <summary>
        /// Posts the ids to the status url; null when the service fails.
        /// </summary>
        public static async Task<IMDbIDMovieStatus[]?> GetMoviesStatus(string url, string[] imdbids) =>
            await PostForAsync<IMDbIDMovieStatus[]>(url, imdbids);

        /// <summary>
        /// Posts the ids to the status url; allEpisodes asks for every known episode, with or without a file.
        /// </summary>
        public static async Task<IMDbIDEpisodeStatus[]?> GetTVShowStatus(string url, string[] imdbids, bool allEpisodes = false) =>
            await PostForAsync<IMDbIDEpisodeStatus[]>(allEpisodes ? url + (url.Contains('?') ? "&" : "?") + "allEpisodes=true" : url, imdbids);

        static async Task<T?> PostForAsync<T>(string url, string[] ids)
        {
            var response = await http.PostAsync(url, new StringContent(ids.ToJSONString(), System.Text.Encoding.UTF8, "application/json"));
            return response.IsSuccessStatusCode ? (await response.Content.ReadAsStringAsync()).FromJSONObject<T>() : default;
        }

        /// <summary>
        /// A direct link to the file from the CDN; null when it has none.
        /// </summary>
        public static Task<string?> GetCDNLinkAsync(string fileName, bool keepLinkRequestHeaders = false, bool skipSharePoint = false) =>
            $"http://gcp.media.example/cdn/Drive/tls/{Uri.EscapeDataString(fileName)}?redirect=false&preferHighSpped=false&keepLinkRequestHeaders={keepLinkRequestHeaders}&skipSharePoint={skipSharePoint}".GetUrlStringAsync();

        public static Task<MovieBasic?> GetBasic(string imdbId) => IMDbMather.GetMovieBasicAsync(null, imdbId);
    }
}
