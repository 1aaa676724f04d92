using consoletasks;
using consoletasks.tasks.CompiledJSONGraph;
using dalnefen.Toolkit14;
using Xunit;

namespace ConsoleTasks.Tests
{
    public class RulesTests
    {
        [Fact]
        public void TVSeriesDTO_GivesPercentageAndMissingEpisodesInOrder()
        {
            IMDbIDEpisodeStatus E(int season, int episode) => new() { IMDbID = "tt1", Season = season, Episode = episode };
            var dto = new IMDbTVSeriesAvailibilityDTO(new IMDbTVSeriesAvailibility
            {
                IMDbID = "tt1",
                Fullfilled = [E(1, 1), E(2, 2), E(2, 3)],
                NotAvailable = [E(2, 1), E(1, 2), E(1, 3)],
            });
            // Trace: 3 of 6 episodes are fulfilled, giving 50.00 %. The missing ones, given as
            // (2,1), (1,2), (1,3), come out as S1 E3, S1 E2, S2 E1.
            Assert.Equal("50.00 %", dto.Percentage);
            Assert.Equal(["S1 E3", "S1 E2", "S2 E1"], dto.Missing);
        }

        [Fact]
        public void ParseYear_TakesNumbersAndDates_AndRejectsOtherText()
        {
            Assert.Equal(2019, PlaylistWikiTask.ParseYear("2019"));
            Assert.Equal(2019, PlaylistYTSTask.ParseYear("March 5, 2019"));
            Assert.Throws<NotSupportedException>(() => PlaylistWikiTask.ParseYear("TBA"));
        }
    }

    [Collection("standin")]
    public class StartTests(StandIn standIn)
    {
        [Fact]
        public void UnknownTask_PrintsUsageAndFails()
        {
            var (code, output) = standIn.Run("NoSuchTask");
            // An unknown name exits non-zero and prints a usage text that lists the task names.
            Assert.NotEqual(0, code);
            Assert.Contains("usage:", output);
            Assert.Contains("DownloadPendingTask", output);
        }

        [Fact]
        public void DebugTask_ExitsZero() => Assert.Equal(0, standIn.Run("DebugTask").Code);
    }
}
