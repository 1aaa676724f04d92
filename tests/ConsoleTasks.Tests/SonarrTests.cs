using System.Text.Json.Nodes;
using Xunit;

namespace ConsoleTasks.Tests
{
    [Collection("standin")]
    public class SonarrTests(StandIn standIn)
    {
        /// <summary>
        /// Builds one episode record; only a fulfilled episode has a file name.
        /// </summary>
        static object E(string id, int season, int episode, bool available, bool fullfilled) => new
        {
            IMDbID = id, Season = season, Episode = episode, Available = available, Fullfilled = fullfilled,
            FileNames = fullfilled ? new[] { $"{id}.S{season}E{episode}.mkv" } : [],
        };

        /// <summary>tt9100001 and tt9100002 (more votes) 1/4 done, tt9100003 3/4 done, tt9100004 finished.</summary>
        void WriteSeries()
        {
            standIn.Reset();
            // tt9100001 appears twice in the index, yet the pushed list holds it only once.
            standIn.Write("tsv/ixrevik_utils_getshowseriesindexfiles_all/0.json",
                new[] { 1, 2, 3, 4, 1 }.Select(i => new { FileName = $"S{i}.mkv", IMDbID = $"tt910000{i}", RID = $"r{i}" }));
            // Trace: tt9100001 has one fulfilled episode out of four available ones (25 %). S2 E2
            // is not available, so it counts neither way. tt9100004's only available episode is
            // fulfilled, so that series is finished.
            standIn.Write("status/episodes.json", new[]
            {
                E("tt9100001", 1, 1, true, true), E("tt9100001", 2, 1, true, false), E("tt9100001", 1, 2, true, false), E("tt9100001", 1, 3, true, false), E("tt9100001", 2, 2, false, false),
                E("tt9100002", 1, 1, true, true), E("tt9100002", 1, 2, true, false), E("tt9100002", 1, 3, true, false), E("tt9100002", 1, 4, true, false),
                E("tt9100003", 1, 1, true, true), E("tt9100003", 1, 2, true, true), E("tt9100003", 1, 3, true, true), E("tt9100003", 1, 4, true, false),
                E("tt9100004", 1, 1, true, true), E("tt9100004", 1, 2, false, false),
            });
            // Only tt9100002 has 900 votes, which puts it ahead of tt9100001 at the same 25 %.
            standIn.Write("imdb/titles.json", new[] { 1, 2, 3, 4 }.Select(i => new { IMDbID = $"tt910000{i}", Title = $"S{i}", NumVotes = i == 2 ? 900 : 10 }));
        }

        JsonNode Pushed(string name) => JsonNode.Parse((string)standIn.State()["pushed"]![name]!)!;

        [Fact]
        public void TVShowStatusAll_PushesUnfinishedSeriesByProgressThenVotes()
        {
            WriteSeries();
            Assert.Equal(0, standIn.Run("TVShowStatusAllTask").Code);
            var all = Pushed("GetTVShowStatusAll").AsArray();
            Assert.Equal(["tt9100003", "tt9100002", "tt9100001"], all.Select(c => (string)c!["IMDbID"]!));
            Assert.Equal("75.00 %", (string)all[0]!["Percentage"]!);
            Assert.Equal("25.00 %", (string)all[2]!["Percentage"]!);
            // The same missing order as the availability DTO gives; S2 E2, which is not available,
            // is left out.
            Assert.Equal(["S1 E3", "S1 E2", "S2 E1"], all[2]!["Missing"]!.AsArray().Select(c => (string)c!));
        }

        [Fact]
        public void SonarrAllStatus_PushesSonarrThenFullfilledAndNotInYet()
        {
            WriteSeries();
            standIn.Write("sonarr/home.media.example_8990.json", new
            {
                apiKey = "YOUR_SONARR_API_KEY",
                series = new[] { new { id = 1, title = "S1", imdbId = "tt9100001" }, new { id = 2, title = "S4", imdbId = "tt9100004" } },
            });
            // Trace: Sonarr holds S1 (tt9100001) and S4 (tt9100004). tt9100004 is finished, so it
            // is pushed as fulfilled. tt9100003 and tt9100002 are unfinished and not in Sonarr, so
            // they are pushed as not in yet, in progress order.
            Assert.Equal(0, standIn.Run("TVShowStatusAllTask").Code);
            Assert.Equal(0, standIn.Run("SonarrAllStatusTask").Code);
            Assert.Equal(2, Pushed("SonarrStatusAll").AsArray().Count);
            Assert.Equal("tt9100004", (string)Pushed("SonarrFullfilledAll").AsArray().Single()!["imdbId"]!);
            Assert.Equal(["tt9100003", "tt9100002"], Pushed("SonarrNotInYetAll").AsArray().Select(c => (string)c!["IMDbID"]!));
        }

        [Fact]
        public void SonarrAllStatus_EmptySonarrPushesNothing()
        {
            standIn.Reset();
            standIn.Write("sonarr/home.media.example_8990.json", new { apiKey = "YOUR_SONARR_API_KEY", series = Array.Empty<object>() });
            Assert.Equal(0, standIn.Run("SonarrAllStatusTask").Code);
            // With no series in Sonarr nothing is pushed at all, even though no series data was
            // seeded.
            Assert.Empty(standIn.State()["pushed"]!.AsObject());
        }

        void WriteSonarr(string lookupImdbId, params object[] series)
        {
            standIn.Reset();
            standIn.Write("imdb/titles.json", new[] { new { IMDbID = "tt0411008", Title = "Lost", Year = 2004 } });
            standIn.Write("sonarr/sonarr.example_8989.json", new
            {
                apiKey = "SONARR_API_KEY",
                profiles = new[] { new { id = 4, name = "Any" }, new { id = 6, name = "HD-720p - Low" } },
                rootfolders = new[] { new { path = "/tv" } },
                series,
                lookup = new[] { new { title = "Lost", tvdbId = 73739, imdbId = lookupImdbId } },
            });
        }

        JsonArray SonarrSeries() => standIn.State()["modules"]!["Arr"]!["sonarr/sonarr.example_8989"]!["series"]!.AsArray();

        [Fact]
        public void Sonarr_AddsTheSearchedSeriesWithTheFirstProfile()
        {
            WriteSonarr("tt0411008");
            Assert.Equal(0, standIn.Run("SonarrTask").Code);
            var added = SonarrSeries().Single()!;
            Assert.Equal(73739, (int)added["tvdbId"]!);
            Assert.Equal(4, (int)added["qualityProfileId"]!);
            Assert.True((bool)added["monitored"]!);
        }

        [Fact]
        public void Sonarr_NoSearchResult_IsLoggedNotAdded()
        {
            // When the lookup's IMDb id differs from the title's, the task logs the title and year
            // and adds nothing.
            WriteSonarr("tt0000001");
            var (code, output) = standIn.Run("SonarrTask");
            Assert.Equal(0, code);
            Assert.Contains("No result: Lost - 2004", output);
            Assert.Empty(SonarrSeries());
        }

        [Fact]
        public void Sonarr2_MonitorsEverySeries_AddsWatchlistSeriesItLacks_AndReleasesItsLock()
        {
            WriteSonarr("tt0411008", new { id = 1, title = "Had", imdbId = "tt0000004", monitored = false, seasons = new[] { new { seasonNumber = 1, monitored = false } } });
            // The title database is named with today's UTC date. Lookup.sql feeds the
            // LookupConnectionString environment value that Run sets.
            standIn.Write($"sql/IMDb_title_basics_tsv_gz_{DateTime.UtcNow:yyyyMMdd}.sql", "create table title_basics_tsv_gz (tconst text, titleType text);" +
                "insert into title_basics_tsv_gz values ('tt0411008', 'tvSeries'), ('tt0000002', 'movie'), ('tt0000004', 'tvMiniSeries'), ('tt0000005', 'tvSeries');");
            standIn.Write("sql/Lookup.sql", "create table KeyValues (P1 text, P4 text);" +
                "insert into KeyValues values ('Watchlist', 'tt0411008'), ('Watchlist', 'tt0000002'), ('Watchlist', 'tt0000004'), ('Seen', 'tt0000005');");

            // Trace: tt0411008 is a watchlisted tvSeries that Sonarr lacks, so it is added with
            // profile 6. tt0000002 is a movie, tt0000004 is already in Sonarr and tt0000005 is
            // only Seen, so none of these is added. The existing series and its season become
            // monitored.
            Assert.Equal(0, standIn.Run("SonarrTask2").Code);
            var series = SonarrSeries();
            Assert.True((bool)series[0]!["monitored"]! && (bool)series[0]!["seasons"]![0]!["monitored"]!);
            var added = series.Skip(1).Single()!;
            Assert.Equal(("tt0411008", 6, true), ((string)added["imdbId"]!, (int)added["qualityProfileId"]!, (bool)added["monitored"]!));
            var state = standIn.State();
            // A cache entry keyed ConsoleTasks_SonarrTask is posted during the run, and the cache
            // is empty afterwards.
            Assert.Contains(state["calls"]!.AsArray(), c => ((string)c!).StartsWith("POST https://cloud.toolkit.example/api/cache?key=ConsoleTasks_SonarrTask"));
            Assert.Empty(state["cache"]!.AsObject());
        }

        [Fact]
        public void RadarrDeleteAll_DeletesEveryMovie()
        {
            standIn.Reset();
            standIn.Write("radarr/home.media.example_7879.json", new { apiKey = "YOUR_RADARR_API_KEY", movies = new[] { new { id = 1, title = "M1" }, new { id = 5, title = "M2" } } });
            Assert.Equal(0, standIn.Run("RadarrDeleteAllTask").Code);
            // Both movies, ids 1 and 5, are deleted.
            Assert.Empty(standIn.State()["modules"]!["Arr"]!["radarr/home.media.example_7879"]!["movies"]!.AsArray());
        }
    }
}
