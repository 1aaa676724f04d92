/*
 * Backs up at most one movie per run to a cloud drive. It builds the target's credentials from a
 * settings group and downloads a JSON list of backup files. It then asks the IMDb status service
 * which movies are fully available at the source and which already exist at the target, and picks
 * up to ten missing movies at random. The first candidate that passes the cache, WatchProvider and
 * CDN checks is handed to SyncGoCloudTask. It is then cached for six hours, and a media-index run
 * is queued for the target config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit14;
using SMBLibrary;
using SMBLibrary.Client;
using static consoletasks.Utils;
using static Python.Runtime.Py;

namespace consoletasks;

class BackupMoviesBaseTask : ITask
{
     public string TargetRuntimeConfigID { get; set; }

    public string TargetUserID { get; set; }

    public async Task RunAsync(string parameter)
    {
        // Only one of these can be set, because the group has a single RuntimeType: a OneDrive
        // account from an ONEDRIVE or ONEDRIVEB group, or the Google flag from a KEYVAULT group.
        dalnefen.ScorpioPlayer.Core.ConsoleTasks.ODriveAccount account = null;
        var googleDrive = false;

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

            // Same as ONEDRIVE, except that the refresh token is read from the "RefreshToken" key
            // instead of "refresh_token".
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

            // No account is built for KEYVAULT. The group counts as a Google Drive target only
            // when its Note begins with "Google.Apis", and the config ID is later passed to the
            // sync task instead of an account.
            if (runtimeType == "KEYVAULT")
            {
                var note = runtimeConfig.RuntimeSettings.GetStringValueByKey("Note");
                if (note.IsNotEmptyItems() && note.StartsWith("Google.Apis"))
                {
                    googleDrive = true;
                }
            }
        }

        // An empty reply or an unrecognised runtime type leaves both unset, so the run fails here
        // before any file list is fetched.
        if (account == null && !googleDrive)
        {
            throw new ArgumentNullException(nameof(account));
        }

        BackupTVOrMovieFiles[] backupTVOrMovieFiles = null;
        var backupFiles = await ("http://media-files.example/dl/files/tsv/ixrevik_utils_mediamoviesbackup_" + (googleDrive ? "all" : "all") + "/0.json").GetUrlStringAsync();
        if (backupFiles.IsNotEmptyItems())
        {
            backupTVOrMovieFiles = backupFiles.FromJSONObject<BackupTVOrMovieFiles[]>();
        }

        // A failed download, or an empty list, ends the run without logging.
        if (backupTVOrMovieFiles.IsEmptyItems())
        {
            return;
        }
        Utils.Log($"Got {nameof(BackupTVOrMovieFiles)}: {backupTVOrMovieFiles.Length}");

        // Duplicates are removed so that each IMDb ID is queried once, even when a movie has
        // several backup files.
        var imdbids = backupTVOrMovieFiles.Select(c => c.IMDbID).Distinct().ToArray();

        var sources = await Utils.GetMoviesStatus($"http://{Consts.SPIMDbHostName}/api/AAA/GetMoviesStatus?onlyReturnsFullfilled=true", imdbids);

        // Target status is keyed by the user ID when it is set, falling back to the config ID. A
        // null reply becomes an empty array, so every source movie counts as pending.
        var targets = await Utils.GetMoviesStatus($"http://{Consts.SPIMDbHostName}/api/AAA/GetMoviesStatus?onlyReturnsFullfilled=true&runtimeConfigId={TargetUserID ?? TargetRuntimeConfigID}", imdbids) ?? new IMDbIDMovieStatus[] { };

        if (sources.IsNotEmptyItems())
        {
            Utils.Log($"Got {nameof(sources)}: {sources.Length}");
            // A movie is pending when the target has no entry with its IMDb ID. For example, 25
            // sources of which 20 exist at the target leave 5, and Take(10) keeps all 5, while 40
            // missing movies would be cut to a random 10.
            var pendings = sources.Where(s => !targets.Any(t => t.IMDbID == s.IMDbID)).ToArray();
            pendings.Shuffle();
            pendings = pendings.Take(10).ToArray();

            if (pendings.IsNotEmptyItems())
            {
                Utils.Log($"Got {nameof(pendings)}: {pendings.Length}");
                Utils.Log("Got Pending Transfer list:");
                foreach (var pending in pendings)
                {
                    Utils.Log(pending.ToJSONString(true, true));
                }
                // The list is shuffled again, so the order tried differs from the order just
                // logged.
                pendings.Shuffle();

                foreach (var detail in pendings)
                {
                    if (detail.FileNames.IsEmptyItems()) continue;
                    // Only backup files named in this movie's status are considered, smallest
                    // first. For example, listed names of 2 GB and 700 MB pick the 700 MB file.
                    var findPendings = backupTVOrMovieFiles.Where(c =>
                        detail.FileNames.Contains(c.FileName)).OrderBy(c=>c.Size).ToArray();
                    Utils.Log($"Got files: {findPendings.Length}");

                    var pickedFilename = findPendings.FirstOrDefault()?.FileName;
                    if (pickedFilename.IsEmptyItems()) continue;

                    // The key combines the class name, the IMDb ID and a stable hash of the file
                    // name. A run within the six-hour expiry set below therefore skips a file
                    // already sent.
                    var cacheKey = $"{nameof(BackupMoviesBaseTask)}_{detail.IMDbID}_{pickedFilename.GetStringStableHashCode()}";
                    if ((await _cache.GetStringAsync(cacheKey)).IsNotEmptyItems())
                    {
                        Utils.Log($"Uploaded: {cacheKey} - {detail.Title}, Cancelling...");
                        continue;
                    }
                    
                    var myFileItems = await new WatchProvider().GetFilesAsync(detail.IMDbID);
                    if (myFileItems.IsEmptyItems()) continue;
                    Utils.Log($"Got {nameof(myFileItems)}: {myFileItems.Length}");

                    // The provider's file must match the picked name exactly; another copy of the
                    // same movie is not substituted.
                    var gotFile = myFileItems.FirstOrDefault(c => c.FileName == pickedFilename);
                    if (gotFile == null) continue;

                    var dlink = await Utils.GetCDNLinkAsync(gotFile.FileName);
                    if (dlink.IsEmptyItems()) continue;
                    Utils.Log("Got dLink: " + dlink);
                    // The file's first entry is pointed at the CDN link before the file goes to
                    // the sync task.
                    gotFile.Entries.First().Uri = dlink;

                    var syncTask = new SyncGoCloudTask { TheFile = gotFile, Account = account };
                    // Google targets get the config ID here, and Account stays null for them.
                    if (googleDrive)
                    {
                        syncTask.GoogleTargetRuntimeConfigID = TargetRuntimeConfigID;
                    }
                    await syncTask.RunAsync(parameter);

                    // This is written only after the sync call returns, so a sync that throws
                    // leaves the file eligible for the next run.
                    await _cache.SetStringAsync(cacheKey, pickedFilename, TimeSpan.FromHours(6));

                    if (TargetRuntimeConfigID != null)
                    {
                        await ServiceBusService.EnqueuePOST("runmediaindex", new Dictionary<string, string>
                        {
                            ["RuntimeConfigID"] = TargetRuntimeConfigID
                        }, false);
                    }
                    // The loop stops after the first file sent, so each run uploads at most one
                    // movie. Candidates that were skipped fall through to the next one.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The cache is read and written by the loop above; the class-name prefix in each key keeps
    /// movie entries apart from the TV task's.
    /// </summary>
    private IGlobalCache _cache = new GCPGlobalCache();

    /// <summary>
    /// This is the shape of each entry in the downloaded JSON list; only FileName, IMDbID and Size
    /// are read here.
    /// </summary>
    public class BackupTVOrMovieFiles
    {
        public string FileName { get; set; }

        public string Path { get; set; }

        public string IMDbID { get; set; }

        public long Size { get; set; }

        public string RID { get; set; }
    }
}
