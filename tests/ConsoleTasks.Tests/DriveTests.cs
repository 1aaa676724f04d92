using System.Security.Cryptography;
using System.SystemExtension;
using System.Text.Json.Nodes;
using Xunit;

namespace ConsoleTasks.Tests
{
    [Collection("standin")]
    public class DriveTests(StandIn standIn)
    {
        const string Demo = "www/fs.media.example/dl/files/Big_Buck_Bunny_360_10s_10MB.mp4";

        void Group(string id, string clientId) => standIn.Write($"groups/{id}.json",
            new { RuntimeSettings = new { RuntimeType = "ONEDRIVE", ClientId = clientId, ClientSecret = "secret", refresh_token = "rt-" + clientId } });

        JsonArray? Drive(string account) => standIn.State()["modules"]!["Drives"]!["oneDrive"]![account]?.AsArray();

        static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

        void Run(string task, string parameter)
        {
            var (code, output) = standIn.Run(task, parameter);
            // The output is the failure message, so a failing task shows what it printed.
            Assert.True(code == 0, output);
        }

        [Fact]
        public void UploadArtifactTask_PutsFileAndFolderUnderArtifacts_AndQueuesNothing()
        {
            standIn.Reset();
            Group("d4art", "d4-art");
            var file = standIn.Write("d4src/a.txt", "alpha");
            standIn.Write("d4src/dir/sub/b.txt", "beta");
            Run("UploadArtifactTask", "d4art," + file);
            // The parameter is the group id, a comma, then a file or folder path. A folder keeps
            // its own name and subfolders under artifacts/.
            Run("UploadArtifactTask", "d4art," + Path.Combine(standIn.Data, "d4src/dir"));

            var files = Drive("d4-art")!.Select(f => $"{f!["path"]} {f["sha256"]}");
            Assert.Equal([$"artifacts/a.txt {Sha("alpha"u8.ToArray())}", $"artifacts/dir/sub/b.txt {Sha("beta"u8.ToArray())}"], files);
            Assert.Null(standIn.State()["queues"]!["runmediaindex"]);
        }

        [Fact]
        public void FolderOneDriveUploaderTask_QueuesMediaIndexForTheGroup()
        {
            standIn.Reset();
            Group("d4q", "d4-q");
            Run("FolderOneDriveUploaderTask", """{"Id":"d4q"}""".ToBase64());
            Assert.Equal("""{"RuntimeConfigID":"d4q"}""", (string?)standIn.State()["queues"]!["runmediaindex"]!.AsArray().Single());
        }

        [Fact]
        public void EnsureOneDriveBlockTask_UploadsWhereMissing_ThenMarksOnlyDifferingCopies()
        {
            standIn.Reset();
            string Accounts(params string[] ids) => new { Accounts = ids.Select(id => new { ClientId = id, ClientSecret = "s", RToken = "rt" }) }.ToJSONString().ToBase64();
            bool Marked(string id) => standIn.State()["cache"]!["OneDriveBlockClientIdBad_" + id] != null;
            // Two different random 16 KiB payloads let each stored copy be told apart by its hash.
            byte[] a = RandomNumberGenerator.GetBytes(16384), b = RandomNumberGenerator.GetBytes(16384);

            standIn.Write(Demo, a);
            Run("EnsureOneDriveBlockTask", Accounts("d4-a"));
            standIn.Write(Demo, b);
            // Trace: d4-a still holds a, which now differs from the served b, so it is marked bad.
            // d4-b had nothing, so it gets b and stays unmarked.
            Run("EnsureOneDriveBlockTask", Accounts("d4-a", "d4-b"));
            Assert.True(Marked("d4-a"));
            Assert.False(Marked("d4-b"));
            Assert.Equal(Sha(a), (string?)Drive("d4-a")!.Single()!["sha256"]);
            Assert.Equal(Sha(b), (string?)Drive("d4-b")!.Single()!["sha256"]);

            standIn.Write(Demo, a);
            // Serving a again reverses this: d4-a matches and its mark is removed, while d4-b's b
            // now differs and is marked.
            Run("EnsureOneDriveBlockTask", Accounts("d4-a", "d4-b"));
            Assert.False(Marked("d4-a"));
            Assert.True(Marked("d4-b"));
        }
    }
}
