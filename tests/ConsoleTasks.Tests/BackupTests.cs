using System.SystemExtension;
using System.Text.Json.Nodes;
using Xunit;

namespace ConsoleTasks.Tests
{
    // SyncGoCloudTask waits 60 s after each copy, so these classes each have a stand-in of their own and run in parallel.
    [CollectionDefinition("backup-onedrive")] public class BackupOneDriveCollection : ICollectionFixture<StandIn> { }
    [CollectionDefinition("backup-google")] public class BackupGoogleCollection : ICollectionFixture<StandIn> { }
    [CollectionDefinition("backup-tv")] public class BackupTVCollection : ICollectionFixture<StandIn> { }
    [CollectionDefinition("sync-movies")] public class SyncMoviesCollection : ICollectionFixture<StandIn> { }
    [CollectionDefinition("sync-tv")] public class SyncTVCollection : ICollectionFixture<StandIn> { }

    /// <summary>A catalogue of titles whose files the CDN serves, and the target drives.</summary>
    public abstract class CatalogueTests(StandIn standIn)
    {
        /// <summary>
        /// A runtime config id: status rows that carry it as RuntimeConfigID are expected never to
        /// be copied, and the partner sync cases also use it as the user id.
        /// </summary>
        protected const string Partner = "c1b54369-adde-4229-af34-8ed3571b2236";
        protected readonly StandIn standIn = standIn;

        /// <summary>
        /// The client id is also the account under which Copied later finds the files copied to
        /// this OneDrive.
        /// </summary>
        protected void OneDrive(string rid, string clientId) => standIn.Write($"groups/{rid}.json",
            new { RuntimeSettings = new { RuntimeType = "ONEDRIVE", ClientId = clientId, ClientSecret = "s", refresh_token = "r" } });

        /// <summary>Files of a title: the watch service lists them, the CDN serves their bytes (size bytes each).</summary>
        protected object[] Files(string imdbId, params (string Name, int Size)[] files) => files.Select(f =>
        {
            // Zero-filled bytes of the given length, so the listed size matches the served
            // content; with two sizes per title the tests expect the smaller file to be copied.
            standIn.Write("media/" + f.Name, new byte[f.Size]);
            return (object)new { IMDbID = imdbId, FileName = f.Name, Size = f.Size, Entries = new[] { new { Uri = "drive:" + f.Name } } };
        }).ToArray();

        /// <summary>
        /// The sorted paths copied to one account of a drive kind, so copy order doesn't matter; an
        /// account with no copies gives an empty array.
        /// </summary>
        protected string[] Copied(string kind, string account) =>
            standIn.State()["modules"]!["Drives"]![kind]![account]?.AsArray().Select(f => (string)f!["path"]!).Order().ToArray() ?? [];

        /// <summary>
        /// Raw queue messages; each copying run is expected to add
        /// {"RuntimeConfigID":"&lt;rid&gt;"} for the target config.
        /// </summary>
        protected string[] Queued() => standIn.State()["queues"]!["runmediaindex"]?.AsArray().Select(c => (string)c!).ToArray() ?? [];

        protected void Run(string task)
        {
            // A non-zero exit code fails the test with the task's output as the message.
            var (code, output) = standIn.Run(task, timeoutSeconds: 300);
            Assert.True(code == 0, output);
            // the runtime config, with its secrets, is fetched over https only
            Assert.DoesNotContain(standIn.State()["calls"]!.AsArray(), c => ((string)c!).StartsWith("GET http://mfunc.mediahub.example/api/getgroup"));
        }
    }

    public abstract class BackupMoviesTests(StandIn standIn) : CatalogueTests(standIn)
    {
        protected void Catalogue(string p)
        {
            standIn.Reset();
            // tt5100001 has files of 100 and 900 bytes and tt5100002 one of 200; the prefix p puts
            // this test's own names into every path it expects.
            var files = Files("tt5100001", ($"{p}-one-small.mp4", 100), ($"{p}-one-big.mkv", 900)).Concat(Files("tt5100002", ($"{p}-two.mp4", 200))).ToArray();
            standIn.Write("watch/files.json", files);
            standIn.Write("tsv/ixrevik_utils_mediamoviesbackup_all/0.json", files);
            // Only tt5100003 carries a RuntimeConfigID, and it has no file in the catalogue; the
            // two other titles are the ones expected to be copied.
            standIn.Write("status/movies.json", new object[]
            {
                new { IMDbID = "tt5100001", Title = "One", FileNames = new[] { $"{p}-one-small.mp4", $"{p}-one-big.mkv" } },
                new { IMDbID = "tt5100002", Title = "Two", FileNames = new[] { $"{p}-two.mp4" } },
                new { IMDbID = "tt5100003", Title = "Three", FileNames = new[] { $"{p}-three.mp4" }, RuntimeConfigID = Partner },
            });
        }

        /// <summary>Each run copies one missing title's smallest file, caches it and queues the media index run.</summary>
        protected void TwoRunsCopyTheTwoMissingTitles(string task, string rid, Func<string[]> copied, string folder, string p)
        {
            Run(task);
            // After the first run there is exactly one copy, one queued message for rid, and a
            // cache key for one of the titles.
            Assert.Single(copied());
            Assert.Equal([$"{{\"RuntimeConfigID\":\"{rid}\"}}"], Queued());
            Assert.Contains(standIn.State()["cache"]!.AsObject(), c => c.Key.StartsWith("BackupMoviesBaseTask_tt51000"));

            Run(task);
            // The second run copies the other title: one-small (100 bytes) rather than one-big
            // (900), plus two.mp4.
            Assert.Equal([$"{folder}/{p}-one-small.mp4", $"{folder}/{p}-two.mp4"], copied());
            Assert.Equal(2, Queued().Length);
        }
    }

    [Collection("backup-onedrive")]
    public class BackupMoviesOneDriveTests(StandIn standIn) : BackupMoviesTests(standIn)
    {
        [Fact]
        public void BackupMoviesTask_CopiesOneMissingTitlePerRunToOneDrive()
        {
            Catalogue("b5od");
            OneDrive("3f9a2c1e-7b4d-4e6a-8c5f-1d2e3a4b5c6d", "b5-od");
            // The account b5-od and the folder downloads follow from the ONEDRIVE group written
            // just above.
            TwoRunsCopyTheTwoMissingTitles("BackupMoviesTask", "3f9a2c1e-7b4d-4e6a-8c5f-1d2e3a4b5c6d", () => Copied("oneDrive", "b5-od"), "downloads", "b5od");
        }
    }

    [Collection("backup-google")]
    public class BackupMoviesGoogleTests(StandIn standIn) : BackupMoviesTests(standIn)
    {
        [Fact]
        public void BackupMoviesToGoolgeDriveTask_CopiesOneMissingTitlePerRunToGoogleDrive()
        {
            Catalogue("b5g");
            const string rid = "8d7c6b5a-4e3f-4a2b-9c1d-0e9f8a7b6c5d";
            // A KEYVAULT group for Google Drive: Password and Description hold base64 JSON with
            // the refresh token and the installed client. The test expects copies under client_id
            // b5-g, in the folder named by UserName.
            standIn.Write($"groups/{rid}.json", new
            {
                RuntimeSettings = new
                {
                    RuntimeType = "KEYVAULT",
                    Note = "Google.Apis.Auth.OAuth2.Responses.TokenResponse-b5",
                    UserName = "folder-b5",
                    Password = "{\"refresh_token\":\"r\"}".ToBase64(),
                    Description = "{\"installed\":{\"client_id\":\"b5-g\",\"client_secret\":\"s\"}}".ToBase64(),
                }
            });
            TwoRunsCopyTheTwoMissingTitles("BackupMoviesToGoolgeDriveTask", rid, () => Copied("google", "b5-g"), "folder-b5", "b5g");
        }
    }

    [Collection("backup-tv")]
    public class BackupTVSeriesTests(StandIn standIn) : CatalogueTests(standIn)
    {
        const string Rid = "a85b2fba-ebb8-4681-b5fe-300b41f6ff53";

        [Fact]
        public void BackupTVSeriesTask_CopiesAMissingEpisode_AndLeavesOutNamesThatAreNoEpisode()
        {
            standIn.Reset();
            OneDrive(Rid, "b5-tv");
            // S01E02 has a 300-byte and a 100-byte file; Making.Of.mkv names no season or episode.
            var files = Files("tt5200001", ("Show.S01E02.720p.mkv", 300), ("Show.S01E02.mp4", 100)).Concat(Files("tt5200002", ("Making.Of.mkv", 50))).ToArray();
            standIn.Write("watch/files.json", files);
            standIn.Write("tsv/ixrevik_utils_mediatvseriesbackup_all/0.json", files);
            var rows = new object[]
            {
                new { IMDbID = "tt5200001", Season = 1, Episode = 2, Fullfilled = true, FileNames = new[] { "Show.S01E02.720p.mkv", "Show.S01E02.mp4" } },
                new { IMDbID = "tt5200002", Season = 0, Episode = 0, Fullfilled = true, FileNames = new[] { "Making.Of.mkv" } },
                new { IMDbID = "tt5200001", Season = 1, Episode = 1, Fullfilled = true, FileNames = new[] { "Show.S01E01.mp4" }, RuntimeConfigID = Partner },
            };
            standIn.Write("status/episodes.json", rows);
            Run("BackupTVSeriesTask");
            // Only the 100-byte S01E02 file is copied; neither Making.Of nor S01E01, which Partner
            // holds, leads to a copy.
            Assert.Equal(["downloads/Show.S01E02.mp4"], Copied("oneDrive", "b5-tv"));
            Assert.Equal([$"{{\"RuntimeConfigID\":\"{Rid}\"}}"], Queued());

            // a target holding none of the titles is answered with null: the episode is pending again, and its cache mark skips it
            standIn.Write("status/episodes.json", rows[..2]);
            Run("BackupTVSeriesTask");
            // The second run adds no copy.
            Assert.Single(Copied("oneDrive", "b5-tv"));
        }

        [Fact]
        public void UnknownRuntimeType_Throws()
        {
            standIn.Write($"groups/{Rid}.json", new { RuntimeSettings = new { RuntimeType = "SMB" } });
            // Run directly rather than through Run, since a failure is expected: exit code 1 and
            // "account" in the output for the SMB type.
            var (code, output) = standIn.Run("BackupTVSeriesTask");
            Assert.Equal(1, code);
            Assert.Contains("account", output);
        }
    }

    /// <summary>A user's title or episode that the first runtime config lacks and the others hold.</summary>
    public abstract class SyncTests(StandIn standIn) : CatalogueTests(standIn)
    {
        /// <summary>
        /// rids[0] is the target config, whose OneDrive account is "s5-" plus the task name; each
        /// further rid gets a row that holds the user's episode.
        /// </summary>
        protected void SyncCopiesTheUsersMissingItemIntoItsRuntimeConfig(string task, string user, bool onlyNew, bool movies, params string[] rids)
        {
            standIn.Reset();
            OneDrive(rids[0], "s5-" + task);
            var name = $"{task}.S02E03.mp4";
            // Only the 100-byte file is expected to be copied, not the 800-byte 1080p one.
            standIn.Write("watch/files.json", Files("tt5300001", (name, 100), ($"{task}.S02E03.1080p.mkv", 800)));
            var names = new[] { name, $"{task}.S02E03.1080p.mkv" };
            // Of these rows only the user's tt5300001 is expected to be copied: tt5300002 belongs
            // to another user, and tt5300003 has no catalogue file and is marked new only when
            // onlyNew is false.
            var rows = new List<object>
            {
                new { IMDbID = "tt5300001", Season = 2, Episode = 3, UserID = user, New = true, FileNames = names },
                new { IMDbID = "tt5300002", Season = 1, Episode = 1, UserID = "someone else", New = true, FileNames = names },
                new { IMDbID = "tt5300003", Season = 1, Episode = 1, UserID = user, New = !onlyNew, FileNames = names },
            };
            foreach (var rid in rids.Skip(1)) rows.Add(new { IMDbID = "tt5300001", Season = 2, Episode = 3, RuntimeConfigID = rid, FileNames = names });
            standIn.Write(movies ? "status/movies.json" : "status/episodes.json", rows);
            // When items not marked new also count, the group becomes ONEDRIVEB with a
            // RefreshToken field but the same client id, so the expected account is unchanged.
            if (!onlyNew) standIn.Write($"groups/{rids[0]}.json", new { RuntimeSettings = new { RuntimeType = "ONEDRIVEB", ClientId = "s5-" + task, ClientSecret = "s", RefreshToken = "r" } });

            Run(task);
            Assert.Equal([$"downloads/{name}"], Copied("oneDrive", "s5-" + task));
            Assert.Equal([$"{{\"RuntimeConfigID\":\"{rids[0]}\"}}"], Queued());
        }
    }

    [Collection("sync-movies")]
    public class SyncMoviesTests(StandIn standIn) : SyncTests(standIn)
    {
        /// <summary>
        /// The partner case uses Partner as the user, counts only new items and has two more
        /// configs holding the title; the other case counts all items and has one config.
        /// </summary>
        [Theory]
        [InlineData("PartnerMoviesRestoreSyncGoCloudTask", Partner, true, "67f7ee4e-a8ec-42dd-b3ae-2c8152b29bba", "65559fb5-f615-43b2-b80d-c8f5cbfd11f5", "e997241b-3e3d-4750-af35-3f34fd71bd37")]
        [InlineData("DalnefenMoviesSyncGoCloudTask", "5e1f0b7a-3c2d-4e8f-9a61-2b7c4d9e0f13", false, "b654cff2-4c1d-41dc-be89-042360255843")]
        public void MoviesSync(string task, string user, bool onlyNew, params string[] rids) =>
            SyncCopiesTheUsersMissingItemIntoItsRuntimeConfig(task, user, onlyNew, true, rids);
    }

    [Collection("sync-tv")]
    public class SyncTVTests(StandIn standIn) : SyncTests(standIn)
    {
        /// <summary>
        /// The same scenario with episode status rows; here the partner case has one more config
        /// holding the episode.
        /// </summary>
        [Theory]
        [InlineData("PartnerRestoreSyncGoCloudTask", Partner, true, "a85b2fba-ebb8-4681-b5fe-300b41f6ff53", "e5cdf73e-c3b6-47d1-b7c9-a11f452a34b9")]
        [InlineData("DalnefenSyncGoCloudTask", "5e1f0b7a-3c2d-4e8f-9a61-2b7c4d9e0f13", false, "b654cff2-4c1d-41dc-be89-042360255843")]
        public void TVSync(string task, string user, bool onlyNew, params string[] rids) =>
            SyncCopiesTheUsersMissingItemIntoItsRuntimeConfig(task, user, onlyNew, false, rids);
    }
}
