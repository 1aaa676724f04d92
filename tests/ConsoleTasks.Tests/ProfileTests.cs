using System.Security.Cryptography;
using System.SystemExtension;
using System.Text.Json.Nodes;
using Xunit;

namespace ConsoleTasks.Tests
{
    [Collection("standin")]
    public class ProfileTests(StandIn standIn)
    {
        static string Mark(string kind, string id) => $"IXREVIK_MediaVault{kind}Empty_{id.GetStringStableHashCode()}";

        static string[] Strings(JsonNode? array) => array!.AsArray().Select(n => (string)n!).Order().ToArray();

        [Fact]
        public void EnsureMediaProfile_ProfilesMedia_MarksLinkWithoutMedia_SkipsMarked()
        {
            standIn.Reset();
            // A 24-byte ftyp box with brand isom followed by padding, enough to be profiled as
            // mp4. p6-none gets plain text instead.
            byte[] mp4 = [0, 0, 0, 24, .. "ftypisom"u8, .. new byte[100]];
            standIn.Write("tsv/ixrevik_utils_trackedmediaprofileempty_get/0.json", new[] {
                new { Id = "p6-media", FileName = "p6-media.mp4", RecordCreated = "2026-01-03" },
                new { Id = "p6-none", FileName = "p6-none.mp4", RecordCreated = "2026-01-02" },
                new { Id = "p6-marked", FileName = "p6-marked.mp4", RecordCreated = "2026-01-01" } });
            standIn.Write("media/p6-media.mp4", mp4);
            standIn.Write("media/p6-none.mp4", "no media");
            standIn.Write("media/p6-marked.mp4", mp4);
            // Posting the mark beforehand makes the task skip p6-marked.
            standIn.Post("api/index?key=" + Mark("MediaProfile", "p6-marked"), "p6-marked");

            var (code, output) = standIn.Run("EnsureMediaProfileTask", timeoutSeconds: 100);

            Assert.Equal(0, code);
            var state = standIn.State();
            var profile = Assert.Single(state["modules"]!["Profiles"]!["profiles"]!.AsArray());
            Assert.Equal(("http://gcp.media.example/media/p6-media.mp4", "mp4"), ((string)profile!["Link"]!, (string)profile["Container"]!));
            Assert.Equal("p6-none", (string)state["index"]![Mark("MediaProfile", "p6-none")]!);
            Assert.Contains("Media Profile Empty Skipped", output);
            // The cache key the task holds while running is gone once it ends.
            Assert.Null(state["cache"]!["ConsoleTasks_EnsureMediaProfileTask2"]);
        }

        [Fact]
        public void DeleteMediaProfileBroken_DeletesEachListedItemThroughBothCalls()
        {
            standIn.Reset();
            // Tab-separated rows whose third column is the file name; the second name contains a
            // space.
            standIn.Write("tsv/ixrevik_utils_noprofile_empty/0.tsv", "tt61\t100\tp6-a.mkv\tx\ntt62\t200\tp6 b.mkv\ty\n");

            var (code, output) = standIn.Run("DeleteMediaProfileBrokenTask");

            Assert.Equal(0, code);
            Assert.Contains("Items: 2", output);
            var state = standIn.State();
            Assert.Equal(["p6 b.mkv", "p6-a.mkv"], Strings(state["modules"]!["Profiles"]!["finderDeleted"]));
            Assert.Equal(["p6 b.mkv", "p6-a.mkv"], Strings(state["modules"]!["Profiles"]!["noProfileDeleted"]));
            // The task took a three-hour (10800 s) cache entry while running, and the next line
            // checks that it is gone afterwards.
            Assert.Contains("POST https://cloud.toolkit.example/api/cache?key=ConsoleTasks_DeleteMediaProfileBrokenTask&ttl=10800", Strings(state["calls"]));
            Assert.Null(state["cache"]!["ConsoleTasks_DeleteMediaProfileBrokenTask"]);
            // the list as served afterwards is empty, so a second run deletes nothing
            Assert.DoesNotContain("Deleting Item", standIn.Run("DeleteMediaProfileBrokenTask").Output);
        }

        [Fact]
        public void ShooterHasher_MarksFileWithoutLink_TrailerRunStoresItsHash()
        {
            standIn.Reset();
            var item = new[] { new { Id = "p6-hash", FileName = "p6-hash.mkv" } };
            standIn.Write("tsv/ixrevik_utils_shooterhashpending_all/0.json", item);
            standIn.Write("tsv/ixrevik_utils_shooterhashpending_trailerlevel30/0.json", item);
            standIn.Write("sql/Utils.sql", "create table ShooterHash (MediaVaultKey text, Hash text);");
            // The procedure inserts @A and @B only when @C is 'shooterhashset', so a row appears
            // only for that call.
            standIn.Write("sql/procs/sp_Utils.sql", "insert into ShooterHash select @A, @B where @C = 'shooterhashset';");
            var sql = standIn.Sql("Utils").ToBase64();

            // No media file exists yet, so the first run marks p6-hash as lacking a link.
            Assert.Equal(0, standIn.Run("ShooterHasherTask", sql).Code);
            Assert.Equal("p6-hash", (string)standIn.State()["index"]![Mark("CDNLink", "p6-hash")]!);

            var bytes = RandomNumberGenerator.GetBytes(20000);
            standIn.Write("media/p6-hash.mkv", bytes);
            Assert.Equal(0, standIn.Run("ShooterHasherTrailerTask", sql).Code);

            // hashed: the missing-link mark is cleared and the hash stored through sp_Utils
            var state = standIn.State();
            Assert.Null(state["index"]![Mark("CDNLink", "p6-hash")]);
            var row = state["modules"]!["SqlServer"]!["Utils"]!["ShooterHash"]!.AsArray().Single()!;
            // The stored Hash is the decimal stable hash code of the shooter hash string, not the
            // string itself.
            var hash = dalnefen.ScorpioPlayer.Core.Extension.GetShooterHashString(new MemoryStream(bytes)).GetStringStableHashCode().ToString();
            Assert.Equal(("p6-hash", hash), ((string)row["MediaVaultKey"]!, (string)row["Hash"]!));
        }

        [Fact]
        public void ShooterHash_IsMd5OfFourBlocksInShooterOrder()
        {
            var bytes = RandomNumberGenerator.GetBytes(30000);
            string Md5(int at) => Convert.ToHexStringLower(MD5.HashData(bytes.AsSpan(at, 4096)));
            // Trace for 30000 bytes: 4096-byte blocks at 4096, 20000 (two thirds), 10000 (one
            // third) and 21808 (length minus 8192). Each is hashed with MD5 in lowercase hex, and
            // the results are joined by semicolons.
            Assert.Equal($"{Md5(4096)};{Md5(20000)};{Md5(10000)};{Md5(30000 - 8192)}",
                dalnefen.ScorpioPlayer.Core.Extension.GetShooterHashString(new MemoryStream(bytes)));
        }
    }
}
