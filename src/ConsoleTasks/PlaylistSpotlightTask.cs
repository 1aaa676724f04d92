namespace consoletasks
{
    /// <summary>
    /// The playlist of the popular downloads spotlight on the YTS home page.
    /// </summary>
    internal class PlaylistSpotlightTask : PlaylistBaseTask, ITask
    {
        public Task RunAsync(string parameter) =>
            RunPageAsync(parameter, "YTS Spotlight", "https://yts.lu/", "#popular-downloads .browse-movie-wrap", ".browse-movie-title", ".browse-movie-year");
    }
}
