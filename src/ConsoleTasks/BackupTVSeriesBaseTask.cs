/*
 * Backs up at most one TV episode per run to a OneDrive account. Credentials come from the
 * settings group for TargetRuntimeConfigID, and the source list is a downloaded JSON array of
 * episode files. Files whose names parse into season and episode numbers supply the show IDs to
 * query. Episodes fully available at the source but absent at the target are sampled. The first
 * one that passes the cache, WatchProvider and CDN checks is synced, cached for six hours and
 * followed by a media-index request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit14;
using static consoletasks.Utils;

namespace consoletasks;

class BackupTVSeriesBaseTask : ITask
{
    public string TargetRuntimeConfigID { get; set; }

    public string TargetUserID { get; set; }
    public async Task RunAsync(string parameter)
    {
        // Only ONEDRIVE and ONEDRIVEB groups produce an account. There is no Google Drive path
        // here, so any other type ends in the exception below.
        dalnefen.ScorpioPlayer.Core.ConsoleTasks.ODriveAccount account = null;

        var group = await ("https://" + Consts.MFuncHostName + "/api/getgroup?id=" + TargetRuntimeConfigID).GetUrlStringAsync();
        if (group.IsNotEmptyItems())
        {
            var runtimeConfig = group.FromJSONObject<SetttingsGroup>();
            var runtimeType = runtimeConfig.RuntimeSettings["RuntimeType"];

            if (runtimeType == "ONEDRIVE")
            {
                var clientId = runtimeConfig.RuntimeSettings["ClientId"];
                var clientSecret = runtimeConfig.RuntimeSettings["ClientSecret"];
                var refreshToken = runtimeConfig.RuntimeSettings["refresh_token"];

                account = new()
                {
                    ClientId = clientId,
                    Password = clientSecret,
                    RToken = refreshToken
                };
            }

            // Differs from ONEDRIVE only in reading the refresh token from "RefreshToken".
            if (runtimeType == "ONEDRIVEB")
            {
                var clientId = runtimeConfig.RuntimeSettings["ClientId"];
                var clientSecret = runtimeConfig.RuntimeSettings["ClientSecret"];
                var refreshToken = runtimeConfig.RuntimeSettings["RefreshToken"];

                account = new()
                {
                    ClientId = clientId,
                    Password = clientSecret,
                    RToken = refreshToken
                };
            }
        }

        if (account == null)
        {
            throw new ArgumentNullException(nameof(account));
        }

        BackupTVFiles[] backupTVFiles = null;
        var backupFiles =
            await "http://media-files.example/dl/files/tsv/ixrevik_utils_mediatvseriesbackup_all/0.json".GetUrlStringAsync();
        if (backupFiles.IsNotEmptyItems())
        {
            backupTVFiles = backupFiles.FromJSONObject<BackupTVFiles[]>();
        }
        // A failed download, or an empty list, returns without logging.
        if (backupTVFiles.IsEmptyItems())
        {
            return;
        }

        Utils.Log($"Got {nameof(BackupTVFiles)}: {backupTVFiles.Length}");
        // Each file becomes a status with its file name as the title. Item2 of the parse result is
        // the season and Item3 the episode. A name that ParseSeasonEpisode cannot read (Item1
        // false) yields null and is filtered out, as are entries without an IMDb ID.
        var episodes = backupTVFiles.Select(c =>
        {
            var tv = new IMDbIDEpisodeStatus
            {
                IMDbID = c.IMDbID,
                Title = c.FileName,
            };
            var parsed = dalnefen.ScorpioPlayer.Core.IMDb.Helper.ParseSeasonEpisode(c.FileName);
            if (parsed.Item1)
            {
                tv.Episode = parsed.Item3;
                tv.Season = parsed.Item2;
                return tv;
            }

            return null;
        }).Where(c => c != null).Where(c => c.IMDbID.IsNotEmptyItems())
            .ToArray();
        // Only the distinct show IDs are sent; the parsed season and episode numbers are not used
        // further.
        var imdbids = episodes.Select(c => c.IMDbID).Distinct().ToArray();

        var sources = await Utils.GetTVShowStatus($"http://{Consts.SPIMDbHostName}/api/AAA/GetTVShowStatus?onlyReturnsFullfilled=true", imdbids);

        // A null target list means nothing is present yet, so every source episode becomes pending.
        var targets = await Utils.GetTVShowStatus($"http://{Consts.SPIMDbHostName}/api/AAA/GetTVShowStatus?onlyReturnsFullfilled=true&runtimeConfigId={TargetUserID ?? TargetRuntimeConfigID}", imdbids) ?? new IMDbIDEpisodeStatus[] { };

        if (sources.IsNotEmptyItems())
        {
            Utils.Log($"Got {nameof(sources)}: {sources.Length}");
            // Pending means the target has no entry with the same show, season and episode. For
            // example, a show with episodes 1 to 10 at the source and 1 to 8 at the target yields
            // episodes 9 and 10.
            var pendings = sources.Where(s => !targets.Any(t => t.IMDbID == s.IMDbID && t.Season == s.Season && t.Episode == s.Episode)).ToArray();
            pendings.Shuffle();
            // A random sample of at most ten is kept, then shuffled again before trying.
            pendings = pendings.Take(10).ToArray();

            if (pendings.IsNotEmptyItems())
            {
                Utils.Log($"Got {nameof(pendings)}: {pendings.Length}");
                Utils.Log("Got Pending Transfer list:");
                foreach (var pending in pendings)
                {
                    Utils.Log(pending.ToJSONString(true, true));
                }
                pendings.Shuffle();

                foreach (var detail in pendings)
                {
                    if (detail.FileNames.IsEmptyItems()) continue;
                    // Candidates are the backup files named by this episode's status, ordered by
                    // size so the smallest is picked.
                    var findPendings = backupTVFiles.Where(c =>
                        detail.FileNames.Contains(c.FileName)).OrderBy(c=>c.Size).ToArray();
                    Utils.Log($"Got files: {findPendings.Length}");

                    var pickedFilename = findPendings.FirstOrDefault()?.FileName;
                    if (pickedFilename.IsEmptyItems()) continue;

                    // The class-name prefix keeps these keys from colliding with the movie task's
                    // keys for the same IMDb ID.
                    var cacheKey = $"{nameof(BackupTVSeriesBaseTask)}_{detail.IMDbID}_{pickedFilename.GetStringStableHashCode()}";
                    if ((await _cache.GetStringAsync(cacheKey)).IsNotEmptyItems())
                    {
                        Utils.Log($"Uploaded: {cacheKey} - {detail.Title}, Cancelling...");
                        continue;
                    }
                    
                    // Files are looked up by show ID, and the exact picked file name then selects
                    // this episode's copy.
                    var myFileItems = await new WatchProvider().GetFilesAsync(detail.IMDbID);
                    if (myFileItems.IsEmptyItems()) continue;
                    Utils.Log($"Got {nameof(myFileItems)}: {myFileItems.Length}");

                    var gotFile = myFileItems.FirstOrDefault(c => c.FileName == pickedFilename);
                    if (gotFile == null) continue;

                    var dlink = await Utils.GetCDNLinkAsync(gotFile.FileName);
                    if (dlink.IsEmptyItems()) continue;
                    Utils.Log("Got dLink: " + dlink);
                    // The first entry is redirected to the CDN link before syncing.
                    gotFile.Entries.First().Uri = dlink;

                    // The OneDrive account is the only target passed; no Google config ID is set.
                    await new SyncGoCloudTask { TheFile = gotFile, Account = account }.RunAsync(parameter);

                    // This is written only after the sync returns; a sync that throws leaves the
                    // key unset.
                    await _cache.SetStringAsync(cacheKey, pickedFilename, TimeSpan.FromHours(6));

                    if (TargetRuntimeConfigID != null)
                    {
                        await ServiceBusService.EnqueuePOST("runmediaindex", new Dictionary<string, string>
                        {
                            ["RuntimeConfigID"] = TargetRuntimeConfigID
                        }, false);
                    }
                    // One upload per run; the remaining pending episodes wait for later runs.
                    break;
                }
            }
        }
    }

    private IGlobalCache _cache = new GCPGlobalCache();

    /// <summary>
    /// This is the entry shape of the downloaded list; FileName, IMDbID and Size are the fields
    /// read.
    /// </summary>
    public class BackupTVFiles
    {
        public string FileName { get; set; }

        public string Path { get; set; }

        public string IMDbID { get; set; }

        public long Size { get; set; }

        public string RID { get; set; }
    }
}
