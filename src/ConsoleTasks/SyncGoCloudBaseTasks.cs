/*
 * Finds, for each runtime config in a comma-separated list, the user's movies or episodes that the
 * config lacks, and copies at most one of them per config in each run. The two task classes differ
 * only in how a pending item is matched and ordered. Both give CopyOneAsync keyed items; it skips
 * any item whose key is still cached, picks the smallest matching file and its CDN link, and reads
 * the config's settings to choose a OneDrive account or a Google target. It then runs
 * SyncGoCloudTask, caches the key for six hours and queues a media index run.
 */
using dalnefen.ScorpioPlayer.Core.ConsoleTasks;
using dalnefen.Toolkit14;

namespace consoletasks;

/// <summary>
/// Copies the user's titles that a runtime config lacks into it, one file per runtime config and run, the
/// way the backup tasks copy one missing item.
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
            var sources = await Utils.GetMoviesStatus($"http://{Consts.SPIMDbHostName}/api/AAA/GetMoviesStatus?onlyReturnsFullfilled=true&userId={UserID}&onlyReturnsNew={onlyReturnsNew}", []) ?? [];
            // Posts the distinct source ids with the config id. A failed call gives null, so ?? []
            // leaves targets empty and every source counts as pending.
            var targets = await Utils.GetMoviesStatus($"http://{Consts.SPIMDbHostName}/api/AAA/GetMoviesStatus?onlyReturnsFullfilled=true&runtimeConfigId={rid}", sources.Select(c => c.IMDbID).Distinct().ToArray()) ?? [];
            // A movie is pending when no target row has its IMDb id.
            var pendings = sources.Where(s => !targets.Any(t => t.IMDbID == s.IMDbID)).ToArray();
            Utils.Log($"{SourceTaskName}: {pendings.Length} pending for {rid}");
            // The key joins task name, config and id, so each title's recent copy is tracked per
            // config.
            await SyncGoCloud.CopyOneAsync(parameter, rid, BuildDefID, pendings.Select(c => ($"{SourceTaskName}_{rid}_{c.IMDbID}", c.IMDbID, c.FileNames)));
        }
    }
}

/// <summary>
/// Copies the user's episodes that a runtime config lacks into it, one file per runtime config and run; in air
/// order when AlwaysSortByAirDate, in random order otherwise.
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
            var sources = await Utils.GetTVShowStatus($"http://{Consts.SPIMDbHostName}/api/AAA/GetTVShowStatus?onlyReturnsFullfilled=true&userId={UserID}&onlyReturnsNew={OnlyReturnsNew}", []) ?? [];
            var targets = await Utils.GetTVShowStatus($"http://{Consts.SPIMDbHostName}/api/AAA/GetTVShowStatus?onlyReturnsFullfilled=true&runtimeConfigId={rid}", sources.Select(c => c.IMDbID).Distinct().ToArray()) ?? [];
            // Episodes match on id, season and episode together; for example, S1E2 of a show stays
            // pending when the config only has S1E1 of it.
            var pendings = sources.Where(s => !targets.Any(t => t.IMDbID == s.IMDbID && t.Season == s.Season && t.Episode == s.Episode)).ToArray();
            // Sorting by id, then season, then episode gives the air order. Otherwise the array is
            // shuffled in place, so the episode that is tried first varies from run to run.
            if (AlwaysSortByAirDate) pendings = pendings.OrderBy(c => c.IMDbID).ThenBy(c => c.Season).ThenBy(c => c.Episode).ToArray();
            else pendings.Shuffle();
            Utils.Log($"{SourceTaskName}: {pendings.Length} pending for {rid}");
            // The key adds season and episode, for example Task_rid_tt1_S1E2, so each episode is
            // cached on its own.
            await SyncGoCloud.CopyOneAsync(parameter, rid, BuildDefID, pendings.Select(c => ($"{SourceTaskName}_{rid}_{c.IMDbID}_S{c.Season}E{c.Episode}", c.IMDbID, c.FileNames)));
        }
    }
}

static class SyncGoCloud
{
    /// <summary>
    /// Copies the smallest file of the first pending item not copied within six hours into the runtime config,
    /// in the concurrency slot of the build, and queues its media index run.
    /// </summary>
    public static async Task CopyOneAsync(string parameter, string rid, string buildDefID, IEnumerable<(string Key, string IMDbID, string[] FileNames)> pendings)
    {
        // A key with a value in the cache means the item was copied in the last six hours and is
        // skipped.
        IGlobalCache cache = new GCPGlobalCache();
        foreach (var (key, imdbId, fileNames) in pendings)
        {
            // Items with no file names are skipped as well, since no file could match them.
            if (fileNames.IsEmptyItems() || (await cache.GetStringAsync(key)).IsNotEmptyItems()) continue;
            // Only files whose name is in the item's list are candidates, and the smallest by Size
            // wins. A null result from GetFilesAsync leaves file null.
            var file = (await new WatchProvider().GetFilesAsync(imdbId))?.Where(c => fileNames.Contains(c.FileName)).OrderBy(c => c.Size).FirstOrDefault();
            var link = file == null ? null : await Utils.GetCDNLinkAsync(file.FileName);
            // With no file or no link, the loop moves on to the next pending item instead of
            // failing.
            if (link.IsEmptyItems()) continue;
            // The CDN link becomes the Uri of the file's first entry before the file is handed to
            // SyncGoCloudTask.
            file!.Entries.First().Uri = link;

            // A missing or unreadable group gives new(), an empty settings object.
            var settings = (await $"https://{Consts.MFuncHostName}/api/getgroup?id={rid}".GetUrlStringAsync()).FromJSONObject<SetttingsGroup>()?.RuntimeSettings ?? new();
            // ONEDRIVE and ONEDRIVEB configs get an account from their client id, client secret
            // and refresh token; refresh_token is taken over RefreshToken when it is set.
            ODriveAccount? account = settings.GetStringValueByKey("RuntimeType") is "ONEDRIVE" or "ONEDRIVEB"
                ? new() { ClientId = settings["ClientId"], Password = settings["ClientSecret"], RToken = settings.GetStringValueByKey("refresh_token") ?? settings["RefreshToken"] }
                : null;
            // A KEYVAULT config whose Note begins with Google.Apis is a Google Drive target and is
            // passed by its id instead of an account.
            var googleDrive = settings.GetStringValueByKey("RuntimeType") == "KEYVAULT" && settings.GetStringValueByKey("Note")?.StartsWith("Google.Apis") == true;
            // Any other runtime type throws before anything is copied or cached, which also ends
            // the loop over the remaining configs.
            if (account == null && !googleDrive) throw new ArgumentNullException(nameof(account));
            Utils.Log($"Copying {file.FileName} to {rid}");
            await new SyncGoCloudTask { TheFile = file, Account = account, GoogleTargetRuntimeConfigID = googleDrive ? rid : null, CustomConcurrentKey = buildDefID }.RunAsync(parameter);
            // The key is cached only after the copy, so a copy that throws is tried again on the
            // next run.
            await cache.SetStringAsync(key, file.FileName, TimeSpan.FromHours(6));
            await ServiceBusService.EnqueuePOST("runmediaindex", new Dictionary<string, string> { ["RuntimeConfigID"] = rid }, false);
            // Only one item is copied per call: the loop stops after the first item that reaches
            // this point.
            break;
        }
    }
}
