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
            standIn.Post("api/index?key=SMF_MoviesPlaylist_P7a", "tt7001,tt7002,tt7003");
            standIn.Post("api/index?key=SMF_MoviesPlaylist_P7b", "tt70010");
            Assert.Equal(0, standIn.Run("PlaylistToWatchlistTask", $"pl@mail.example {password}".ToBase64()).Code);
            return standIn.State()["modules"]!["Watchlist"]!["watchlist"]!.AsArray().Select(c => (string)c!).ToArray();
        }

        [Fact]
        public void PlaylistToWatchlist_AddsWellRatedTitlesNotYetOnIt() =>
            Assert.Equal(["tt7003", "tt7001", "tt70010"], Watchlist("pw7"));

        [Fact]
        public void PlaylistToWatchlist_WrongPasswordAddsNothing() => Assert.Equal(["tt7003"], Watchlist("nope"));
    }
}
