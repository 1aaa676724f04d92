// Stand-in for the maker's player-core library (dalnefen.ScorpioPlayer.Core and its namespaces): a small
// working replacement with only the members the program calls. Cloud calls go to cloud.toolkit.example,
// which stubs/CloudStandIn serves.
using System.Security.Cryptography;
using System.SystemExtension;
using dalnefen.Toolkit14;

namespace dalnefen.ScorpioPlayer.Core
{
    public enum ContentSource { }

    public interface IAccessSource { }

    public static class Extension
    {
        public static Task<string?> GetUrlStringAsync(string url) => url.GetUrlStringAsync();

        /// <summary>Calls the url and tells whether it answered with success.</summary>
        public static async Task<bool> TestUrlAsync(string url)
        {
            try
            {
                using var response = await Cloud.Http.GetAsync(url);
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The shooter hash: MD5 of the 4 KiB blocks at 4 KiB, two thirds, one third, and 8 KiB before the
        /// end, in that order, as hex, joined with ';'. The stream must be seekable and at least 12 KiB long.
        /// </summary>
        public static string GetShooterHashString(Stream stream, Action<string>? log = null, bool dispose = false)
        {
            try
            {
                var length = stream.Length;
                var block = new byte[4096];
                var parts = new List<string>();
                foreach (var offset in new[] { 4096, length / 3 * 2, length / 3, length - 8192 })
                {
                    stream.Position = offset;
                    stream.ReadExactly(block);
                    parts.Add(Convert.ToHexStringLower(MD5.HashData(block)));
                    log?.Invoke($"{offset}: {parts[^1]}");
                }
                return string.Join(";", parts);
            }
            finally
            {
                if (dispose) stream.Dispose();
            }
        }
    }
}

namespace dalnefen.ScorpioPlayer.Core.IMDb
{
    public class TitleRating
    {
        public string IMDbID { get; set; }
        public double? AverageRating { get; set; }
        public long? NumVotes { get; set; }
    }

    public static class IMDbService
    {
        public static async Task<TitleRating?> TryGetTitleRatingByIdAsync(string imdbId) =>
            (await Cloud.SendAsync(HttpMethod.Get, $"/api/imdb/title?id={Cloud.E(imdbId)}")).FromJSONObject<TitleRating>();

        /// <summary>Orders the ids "ByIMDb" (the order the callers ask for): the most voted first, ids the service does not know last.</summary>
        public static async Task<string[]> TrySortByAsync(string[] imdbIds, string sortBy = "ByIMDb")
        {
            var votes = new Dictionary<string, long>();
            foreach (var id in imdbIds) votes[id] = (await TryGetTitleRatingByIdAsync(id))?.NumVotes ?? -1;
            return imdbIds.OrderByDescending(c => votes[c]).ToArray();
        }
    }

    public static class Helper
    {
        /// <summary>Reads the season and episode from names such as "Show.S01E02.mkv" or "Show 1x02".</summary>
        public static (bool, int, int) ParseSeasonEpisode(string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(name ?? "", @"[Ss](\d{1,2})[ ._-]?[Ee](\d{1,3})|(?<![\d])(\d{1,2})x(\d{2,3})");
            if (!m.Success) return (false, 0, 0);
            return m.Groups[1].Success
                ? (true, int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))
                : (true, int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value));
        }
    }

    public class SPSession
    {
        public string Token { get; set; }
    }

    public class HomePageEntry
    {
        public string Id { get; set; }
        /// <summary>The ids the list holds.</summary>
        public string[] Value { get; set; }
    }

    public class HomePage
    {
        public List<HomePageEntry> List { get; set; } = new();
    }

    /// <summary>The account service of the maker's IMDb site: sign-in, home page lists and watchlist.</summary>
    public class SPIMDbService
    {
        public Task<string?> TryGetPlayTorrioIMDbAccountAsync() => Cloud.SendAsync(HttpMethod.Get, "/api/spimdb/account");

        public async Task<SPSession?> LogInAsync(string login, string password) =>
            (await Cloud.SendAsync(HttpMethod.Post, "/api/spimdb/login", new { login, password }.ToJSONString())).FromJSONObject<SPSession>();

        public async Task<HomePage> GetHomePageAsync(SPSession session, int profileId, bool includeWatchlist, int page) =>
            (await Cloud.SendAsync(HttpMethod.Get, $"/api/spimdb/home?token={Cloud.E(session.Token)}&profileId={profileId}&includeWatchlist={includeWatchlist}&page={page}"))
            .FromJSONObject<HomePage>() ?? new HomePage();

        public async Task<bool> AddWatchlistAsync(SPSession session, int profileId, string imdbId) =>
            await Cloud.SendAsync(HttpMethod.Post, $"/api/spimdb/watchlist?token={Cloud.E(session.Token)}&profileId={profileId}&id={Cloud.E(imdbId)}", "") == "true";
    }
}

namespace dalnefen.ScorpioPlayer.Core.OneDrive
{
    public static class SPScraperService
    {
        public static IMDb.SPIMDbService SPIMDbService { get; } = new();
    }
}

namespace dalnefen.ScorpioPlayer.Core.Email
{
    public static class MailingService
    {
        public static async Task SendMailTextAsync(string text)
        {
            if (await Cloud.SendAsync(HttpMethod.Post, "/api/mail", text) == null) throw new HttpRequestException("mail failed");
        }
    }
}

namespace dalnefen.ScorpioPlayer.Core.MovableService
{
    public enum Capability { CombinedTasks }

    public static class HostManager
    {
        public static async Task<string[]> GetActiveHostsAsync(Capability capability) =>
            (await Cloud.SendAsync(HttpMethod.Get, $"/api/hosts?capability={capability}")).FromJSONObject<string[]>() ?? [];

        /// <summary>The version the host reports; null while it does not answer.</summary>
        public static async Task<string?> GetVersionAsync(string host)
        {
            try
            {
                return await $"https://{host}/api/version".GetUrlStringAsync();
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }
    }
}
