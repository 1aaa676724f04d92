namespace consoletasks
{
    /// <summary>
    /// The playlist of IMDb's most popular movies chart.
    /// </summary>
    internal class PlaylistIMDbTask : PlaylistBaseTask, ITask
    {
        public Task RunAsync(string parameter) =>
            RunPageAsync(parameter, "IMDb Most Popular", "https://www.imdb.com/chart/moviemeter/", ".ipc-metadata-list-summary-item", "h3", ".cli-title-metadata-item");
    }
}
