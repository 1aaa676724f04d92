namespace consoletasks;

/// <summary>
/// Copies the user's missing movies into each of the runtime configs, one title per config and run.
/// </summary>
class MoviesSyncGoCloudBaseTask : ITask
{
    public string RuntimeConfigIDs { get; set; }
    public string UserID { get; set; }
    public bool onlyReturnsNew { get; set; }
    public string SourceTaskName { get; set; }
    public string BuildDefID { get; set; }

    public async Task RunAsync(string parameter)
    {
        foreach (var rid in RuntimeConfigIDs.Split(','))
        {
            Utils.Log($"{SourceTaskName} ({BuildDefID}): {UserID} -> {rid}");
            await new BackupMoviesBaseTask { TargetRuntimeConfigID = rid }.RunAsync(parameter);
        }
    }
}

/// <summary>
/// Copies the user's missing episodes into each of the runtime configs, one episode per config and run.
/// </summary>
class TVSeriesSyncGoCloudBaseTask : ITask
{
    public string RuntimeConfigIDs { get; set; }
    public string UserID { get; set; }
    public bool OnlyReturnsNew { get; set; }
    public bool AlwaysSortByAirDate { get; set; }
    public string SourceTaskName { get; set; }
    public string BuildDefID { get; set; }

    public async Task RunAsync(string parameter)
    {
        foreach (var rid in RuntimeConfigIDs.Split(','))
        {
            Utils.Log($"{SourceTaskName} ({BuildDefID}): {UserID} -> {rid}");
            await new BackupTVSeriesBaseTask { TargetRuntimeConfigID = rid }.RunAsync(parameter);
        }
    }
}
