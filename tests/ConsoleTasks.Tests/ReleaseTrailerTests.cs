using System.SystemExtension;
using System.Text.Json.Nodes;
using Xunit;

namespace ConsoleTasks.Tests
{
    [Collection("standin")]
    public class ReleaseTrailerTests(StandIn standIn)
    {
        [Fact]
        public void Release_MailsEachUnreachableHost()
        {
            standIn.Reset();
            var (code, output) = standIn.Run("ReleaseTask", "builder secret".ToBase64());

            Assert.True(code == 0, output);
            var mails = standIn.State()["modules"]!["Trailers"]!["mails"]!.AsArray().Select(m => ((string)m!).Split(' ')[0]);
            Assert.Equal(["gcp5.player.example", "gcp6.player.example", "gcp8.player.example", "gcp9.player.example"], mails);
        }

        // tt9100001 has a trailer on YouTube, tt9100002 has none, tt9100003 has one stored and one on YouTube
        [Theory]
        [InlineData("TrailerBrowsingTask", "ixrevik_utils_level30_recentbrowse", true)]
        [InlineData("TrailerLowQualityTask", "ixrevik_utils_mediaprofilelowtrailer_get", false)]
        public void Trailers_AreFetchedAndStored(string task, string list, bool downloadMissing)
        {
            standIn.Reset();
            // CRLF line ends, one id per line.
            standIn.Write($"tsv/{list}/0.tsv", "tt9100001\r\ntt9100002\r\ntt9100003\r\n");
            standIn.Write("imdb/titles.json", new[] { ("tt9100001", "Alpha"), ("tt9100002", "Beta"), ("tt9100003", "Gamma") }
                .Select(t => new { IMDbID = t.Item1, Title = t.Item2, Year = 2001 }).ToArray());
            standIn.Write("youtube/videos.json", new[]
            {
                new { id = "alphaTrail1", title = "Alpha (2001) Official Trailer", file = "9a.mp4" },
                new { id = "betaMaking1", title = "Beta 2001 making of", file = "9a.mp4" },
                new { id = "gammaTrail1", title = "Gamma 2001 trailer", file = "9g.mp4" },
            });
            // Alpha's trailer file is 3000 bytes and Gamma's is 2000, so the stored byte count
            // shows which file was taken. Beta's only video is a making-of.
            standIn.Write("youtube/9a.mp4", new byte[3000]);
            standIn.Write("youtube/9g.mp4", new byte[2000]);
            // tt9100003 already has a 10-byte trailer, and both tasks replace it with the
            // 2000-byte YouTube one. Only the browsing task stores a trailer for tt9100001, which
            // has none.
            standIn.Write("trailers/tt9100003", new byte[10]);

            var (code, output) = standIn.Run(task);

            Assert.True(code == 0, output);
            var state = standIn.State();
            var stored = state["modules"]!["Trailers"]!["trailers"]!.AsObject();
            Assert.Equal(downloadMissing ? "alphaTrail1 3000" : null, Stored(stored, "tt9100001"));
            Assert.Null(Stored(stored, "tt9100002"));
            Assert.Equal("gammaTrail1 2000", Stored(stored, "tt9100003"));
            // The task's cache entry is gone once it ends.
            Assert.False(state["cache"]!.AsObject().ContainsKey(task));
        }

        /// <summary>
        /// Formats a stored trailer as its videoId and byte count, or gives null when the id has
        /// none.
        /// </summary>
        static string? Stored(JsonObject stored, string id) => stored[id] is { } t ? $"{t["videoId"]} {t["bytes"]}" : null;
    }
}
