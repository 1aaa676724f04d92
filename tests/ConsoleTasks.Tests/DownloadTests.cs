using System.SystemExtension;
using System.Text.Json.Nodes;
using Xunit;

namespace ConsoleTasks.Tests
{
    [Collection("standin")]
    public class DownloadTests(StandIn standIn)
    {
        string[] AgentTexts() => standIn.State()["agent"]!.AsArray().Select(c => (string)c!["text"]!).ToArray();

        [Theory]
        [InlineData("DownloadPendingTask", "pending")]
        [InlineData("DownloadAllTask", "all")]
        [InlineData("DownloadFeaturedTask", "featured")]
        public void ListTasks_AskTheAgentOncePerIdInSortedOrder(string task, string mode)
        {
            standIn.Reset();
            // Order trace: tt9100002 (9000 votes) comes before tt9100001 (500 votes), and
            // tt9100003 comes last because it has no title record.
            standIn.Write($"tsv/ixrevik_utils_download_{mode}/0.json", new[] { new { IMDbID = "tt9100002" }, new { IMDbID = "tt9100003" }, new { IMDbID = "tt9100001" } });
            standIn.Write("imdb/titles.json", new[] { new { IMDbID = "tt9100001", Title = "One", Year = 2001, NumVotes = 500 }, new { IMDbID = "tt9100002", Title = "Two", Year = 2002, NumVotes = 9000 } });

            Assert.Equal(0, standIn.Run(task).Code);
            Assert.Equal(new[] { "tt9100002", "tt9100001", "tt9100003" }.Select(c => $"do it, IMDB_ID is: {c}"), AgentTexts());
            // Each asked id leaves a cache entry of "1". With all three present, the second run
            // sends no request and the count stays at 3.
            Assert.Equal("1", (string)standIn.State()["cache"]!["DownloadTaskInvokeAgent_tt9100003"]!);

            Assert.Equal(0, standIn.Run(task).Code);
            Assert.Equal(3, AgentTexts().Length);
        }

        [Fact]
        public void DownloadCustomTask_AsksForEachId()
        {
            standIn.Reset();
            Assert.Equal(0, standIn.Run("DownloadCustomTask", "tt9200001,tt9200002").Code);
            Assert.Equal(["do it, IMDB_ID is: tt9200001", "do it, IMDB_ID is: tt9200002"], AgentTexts());
        }

        [Fact]
        public void DownloadIMDbIdTask_AsksForTheIdOfTheJson()
        {
            standIn.Reset();
            Assert.Equal(0, standIn.Run("DownloadIMDbIdTask", "{\"IMDbId\":\"tt9300001\"}".ToBase64()).Code);
            Assert.Equal(["do it, IMDB_ID is: tt9300001"], AgentTexts());
        }

        [Fact]
        public void PreCacheWordExplanationsTask_PrintsWhatTheServiceComputedFromTheQuery()
        {
            // The task is stopped once it prints a line that is only a closing brace, and Run then
            // reports code 0 whatever the killed process returned.
            var (code, output) = standIn.Run("PreCacheWordExplanationsTask", stopWhen: line => line == "}");
            Assert.Equal(0, code);
            Assert.Contains("\"learningLanguage\": \"fr\"", output);
            Assert.Contains("\"authorized\": true", output);

            (code, output) = standIn.Run("PreCacheWordExplanationsTask", "learningLanguage=de&maxCacheCount=2", line => line == "}");
            Assert.Contains("\"maxCacheCount\": \"2\"", output);
            Assert.DoesNotContain("\"llm\"", output);

            // the service is out of reach: the failed call is printed, then the task waits before the next one
            (_, output) = standIn.Run("PreCacheWordExplanationsTask", timeoutSeconds: 5, httpsProxy: "http://127.0.0.1:1");
            // The proxy points at port 1 on loopback, so every HTTPS call fails, and within 5
            // seconds exactly one service URL line may appear.
            Assert.Single(output.Split('\n'), line => line.StartsWith("https://wordhub.example/"));
        }
    }
}
