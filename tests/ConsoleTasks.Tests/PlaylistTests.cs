using System.SystemExtension;
using Xunit;

namespace ConsoleTasks.Tests
{
    [Collection("standin")]
    public class PlaylistTests(StandIn standIn)
    {
        string[] Watchlist(string password)
        {
            standIn.Reset();
            standIn.Write("spimdb/account.json", new { login = "pl@mail.example", password = "pw7", watchlist = new[] { "tt7003" } });
            standIn.Write("imdb/titles.json", new[]
            {
                new { IMDbID = "tt7001", AverageRating = 7.5 }, new { IMDbID = "tt7002", AverageRating = 4.9 },
                new { IMDbID = "tt7003", AverageRating = 8.0 }, new { IMDbID = "tt70010", AverageRating = 5.0 },
            });
            // Trace for the right password: tt7001 (7.5) and tt70010 (5.0) are appended after
            // tt7003, tt7002 (4.9) is left out, and tt7003 is not added twice.
            standIn.Post("api/index?key=SMF_MoviesPlaylist_P7a", "tt7001,tt7002,tt7003");
            standIn.Post("api/index?key=SMF_MoviesPlaylist_P7b", "tt70010");
            Assert.Equal(0, standIn.Run("PlaylistToWatchlistTask", $"pl@mail.example {password}".ToBase64()).Code);
            return standIn.State()["modules"]!["Watchlist"]!["watchlist"]!.AsArray().Select(c => (string)c!).ToArray();
        }

        [Fact]
        public void PlaylistToWatchlist_AddsWellRatedTitlesNotYetOnIt() =>
            Assert.Equal(["tt7003", "tt7001", "tt70010"], Watchlist("pw7"));

        /// <summary>
        /// A wrong password still exits 0 but leaves the watchlist as it was.
        /// </summary>
        [Fact]
        public void PlaylistToWatchlist_WrongPasswordAddsNothing() => Assert.Equal(["tt7003"], Watchlist("nope"));

        [Fact]
        public void PlaylistYTS_MatchesTitlesInTheNewestDatabase_ThenOnlineOfTheSameYear()
        {
            standIn.Reset();
            if (Directory.Exists(Path.Combine(standIn.Data, "sql"))) Directory.Delete(Path.Combine(standIn.Data, "sql"), true);
            const string table = "create table title_basics_tsv_gz (tconst text, titleType text, primaryTitle text, originalTitle text, startYear int);";
            standIn.Write("sql/IMDb_title_basics_tsv_gz_20250101.sql", table + "insert into title_basics_tsv_gz values ('tt7109', 'movie', 'Alpha', 'Alpha', 2020);");
            standIn.Write("sql/IMDb_title_basics_tsv_gz_20260101.sql", table +
                "insert into title_basics_tsv_gz values ('tt7101', 'tvSeries', 'Alpha', 'Alpha', 2020), ('tt7102', 'movie', 'Alpha', 'Alpha', 2020), ('tt7103', 'short', 'Delta', 'Delta Orig', 2022);");
            string Cell(string title, int year) => $"<div class=\"browse-movie-wrap\"><a class=\"browse-movie-title\">{title}</a><div class=\"browse-movie-year\">{year}</div></div>";
            const string page = "www/yts.lu/browse-movies/0/all/all/0/featured/0/all";
            // Trace: Alpha 2020 becomes tt7102, the movie in the newest database, rather than the
            // tvSeries tt7101 or tt7109 from the older one. Beta is in neither database and is
            // found online as tt7104. [FR] Delta Orig matches tt7103 through its original title.
            standIn.Write(page, Cell("Alpha", 2020) + Cell("Beta", 2021) + Cell("[FR] Delta Orig", 2022));
            // On page two, Gamma finds only an online title from 2018 and is dropped. Old 1960 is
            // also dropped, although an online title has the same name and year.
            standIn.Write(page + "?page=2", Cell("Gamma", 2019) + Cell("Old", 1960));
            standIn.Write("imdb/titles.json", new[]
            {
                new { IMDbID = "tt7104", Title = "Beta", Year = 2021 }, new { IMDbID = "tt7105", Title = "Gamma 2019", Year = 2018 },
                new { IMDbID = "tt7106", Title = "Old", Year = 1960 },
            });

            Assert.Equal(0, standIn.Run("PlaylistYTSTask", standIn.Sql("master").ToBase64()).Code);
            Assert.Equal("tt7102,tt7104,tt7103", (string)standIn.State()["index"]!["SMF_MoviesPlaylist_YTS.mx"]!);
        }
    }
}
