/*
 * Downloads the single file described by TheFile into a "media" folder beside the running
 * assembly, then hands it to an uploader task, using shared cache entries to keep runs apart. A
 * suffix chosen from the set properties names three kinds of cache key: a run marker, a per-URI
 * cooldown and a per-filename lock. The source URL is probed once for headers that may rename the
 * file. The file is downloaded, then uploaded either with FolderGoogleDriveUploaderTask or with
 * SyncLocalGoCloudTask. Each marker is removed in a finally block, except the cooldown, which is
 * left to expire.
 */
using System.Diagnostics;
using System.Net;
using dalnefen.ScorpioPlayer.Core.ConsoleTasks;
using dalnefen.Toolkit14;

namespace consoletasks;

class SyncGoCloudTask : ITask
{
    /// <summary>
    /// Every key written here is given an expiry, so entries lapse even when the matching delete
    /// never runs.
    /// </summary>
    private IGlobalCache _cache = new GCPGlobalCache();

    /// <summary>
    /// When non-empty, this replaces the whole key suffix, so tasks with different values do not
    /// block each other.
    /// </summary>
    public string CustomConcurrentKey { get; set; }

    public ODriveAccount? Account { get; set; }

    /// <summary>
    /// When non-empty, the downloaded file goes to FolderGoogleDriveUploaderTask instead of
    /// SyncLocalGoCloudTask.
    /// </summary>
    public string GoogleTargetRuntimeConfigID { get; set; }

    /// <summary>
    /// Required: RunAsync throws ArgumentNullException when this is null.
    /// </summary>
    public TheFile TheFile { get; set; }

    /// <summary>
    /// Becomes true only after the download, the upload, the local delete and the countdown have
    /// all finished.
    /// </summary>
    public bool Uploaded { get; set; }

    public async Task RunAsync(string parameter)
    {
        // Empty normally; under a debugger each run gets a new GUID suffix, so its keys never
        // match those of other running instances.
        var tempKey = string.Empty;

        if (Debugger.IsAttached)
        {
            tempKey = Guid.NewGuid().ToString();
        }

        // Later checks overwrite earlier ones, so precedence is CustomConcurrentKey, then
        // GoogleTargetRuntimeConfigID, then Account, then TheFile, then the default; e.g. Account
        // plus GoogleTargetRuntimeConfigID without a custom key gives "13".
        var plusTypeKey = "6";
        if (this.TheFile is not null) plusTypeKey = "9";
        // OneDrive
        if (this.Account is not null) plusTypeKey = "11";
        if (this.GoogleTargetRuntimeConfigID.IsNotEmptyItems()) plusTypeKey = "13";
        if (this.CustomConcurrentKey.IsNotEmptyItems()) plusTypeKey = this.CustomConcurrentKey ?? "";

        var concurrentKey = $"ConsoleTasks_SyncGoCloudTaskNNX_{plusTypeKey}_{tempKey}";
        var cooldownKey = $"ONEDRIVE_GOCLOULD_RUNM_{plusTypeKey}_{tempKey}";
        var lockerKey = $"ONEDRIVE_GOCLOULD_LOCKER_{plusTypeKey}_{tempKey}";

        // An existing marker means a run with the same suffix is active, so this one returns
        // without touching the marker.
        if (await this._cache.GetStringAsync(concurrentKey) is not null) return;

        try
        {
            // The 3-hour expiry frees the suffix if the process dies before the outer finally
            // deletes the marker.
            await this._cache.SetStringAsync(concurrentKey, concurrentKey, TimeSpan.FromHours(3));
            Utils.Log("SCORPIOPLUS! v2022.11.01");
            Utils.Log(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The media folder is later built under this directory.
            var localLocation = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).Directory!.FullName;
            Utils.Log(localLocation);
            Utils.CustomRealTimeMessageEnabled = true;
            // The same client is used for the header probe and the download, and the progress
            // handler is attached to it.
            var wc = Utils.GetWebClient();
            string? sourceUrl = null;
            string? filename = null;
            _ = new ApplicationInsights();

            List<IMDbIDSizeUri>? medias = null;

            if (this.TheFile is not null)
            {
                // A single-entry list; First() throws if TheFile.Entries is empty.
                medias = [
                    new IMDbIDSizeUri()
                    {
                        IMDbID = this.TheFile.IMDbID,
                        Size = this.TheFile.Size.ToString(),
                        Uri = this.TheFile.Entries.First().Uri
                    }
                ];

                Utils.Log(medias.ToJSONString(true, true));
            }
            else
            {
                throw new ArgumentNullException("TheFile");
            }

            // Entries with an empty Size or Uri are skipped; filename and sourceUrl then stay null
            // and the run ends at the empty check below.
            foreach (var media in medias.Where(c => c.Size.IsNotEmptyItems() && c.Uri.IsNotEmptyItems()))
            {
                // The cooldown is keyed by a stable hash of the URI and is never deleted, so the
                // same URI is skipped for 6 hours even if this run fails later.
                var cooldown = $"{cooldownKey}{media.Uri.GetStringStableHashCode()}";

                if (await this._cache.GetStringAsync(cooldown) is not null) continue;
                await this._cache.SetStringAsync(cooldown, "0", TimeSpan.FromHours(6));

                Utils.Log($"Tring: {media.Uri} - {media.Size}");

                // With TheFile set, its URI and FileName are taken and the loop moves on without
                // the CDN lookup.
                if (this.TheFile is not null)
                {
                    sourceUrl = media.Uri;
                    filename = this.TheFile.FileName;

                    Utils.Log($"filename: {filename}");

                    continue;
                }

                // The lookup result is accepted only when it parses to a non-empty Link whose
                // Source is "x-onedrive-from", and the first such entry ends the loop.
                var searchLink = await CDNLoader.GetCDNLinkAsync(false, false, false, "", media.Uri, "checksource");
                if (searchLink.IsNotEmptyItems())
                {
                    try
                    {
                        var checkSource = searchLink.FromJSONObject(new { Source = "", Link = "" });
                        if (checkSource.Link.IsNotEmptyItems() && checkSource.Source == "x-onedrive-from")
                        {
                            sourceUrl = checkSource.Link;
                            filename = $"{media.Uri}";
                            Utils.Log($"filename: {filename}");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // On a parse failure the entry is saved under a hash of its URI and size,
                        // but only if nothing is stored there yet.
                        var uriKey = $"IXREVIK_MediaVaultSizeIncorrect_{$"{media.Uri}{media.Size}".GetStringStableHashCode()}";
                        if ((await Utils.GetIndexAsync(uriKey)).IsEmptyItems())
                        {
                            _ = await Utils.SaveIndexAsync(uriKey, media.ToJSONString());
                        }
                        Utils.Log(ex.Message);
                    }
                }
                continue;
            }

            // Returning here still runs the outer finally, which clears the run marker.
            if (filename.IsEmptyItems() || sourceUrl.IsEmptyItems())
            {
                Utils.Log("completed empty...x");
                return;
            }

            Utils.Log($"{sourceUrl}");
            if (filename.IsEmptyItems())
            {
                filename = new FileInfo(new Uri(sourceUrl!).LocalPath).Name;
            }

            long contentLength = 0;

            // Opening and disposing the stream issues the request, so the response headers become
            // readable without reading the body.
            wc.OpenRead($"{sourceUrl}").Dispose();
            contentLength = Convert.ToInt64(wc.ResponseHeaders["Content-Length"]);

            var contentDisposition = wc.ResponseHeaders["Content-Disposition"];
            if (contentDisposition.IsNotEmptyItems())
            {
                var vanilla = false;
                // The "filename*=UTF-8''name" form is rewritten to "filename=name" so
                // ContentDisposition can parse it, then percent-decoded; e.g. "attachment;
                // filename*=UTF-8''a%20b.mkv" gives "a b.mkv". A header name replaces
                // TheFile.FileName.
                if (contentDisposition.Contains("*=UTF-8''"))
                {
                    contentDisposition = contentDisposition.Replace("*=UTF-8''", "=");
                    vanilla = true;
                }

                var disposition = new System.Net.Mime.ContentDisposition(contentDisposition);
                filename = disposition.FileName;
                if (vanilla) filename = Uri.UnescapeDataString(filename);
            }

            if (filename.IsEmptyItems())
            {
                Utils.Log("filename is empty");
                return;
            }

            Utils.Log($"{filename}");

            // The lock is keyed by a hash of the final filename, so two runs for the same name
            // cannot download at once within the 60-minute expiry.
            var preLocalFile = $"{lockerKey}{filename.GetStringStableHashCode()}";

            if (await this._cache.GetStringAsync(preLocalFile) is null)
            {
                // Work goes ahead only when the cache reports the write succeeded; otherwise the
                // method falls through silently.
                var locked = await this._cache.SetStringAsync(preLocalFile, "0", TimeSpan.FromMinutes(60));

                if (locked)
                {
                    try
                    {
                        var mediaPath = Path.GetFullPath(Path.Combine(localLocation, "media"));
                        var path = Path.GetFullPath(Path.Combine(mediaPath, filename));
                        // The resolved path must lie inside the media folder, so a name such as
                        // "../x" stops the run before anything is written.
                        if (!path.StartsWith(mediaPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        {
                            Utils.Log($"filename is invalid: {filename}");
                            return;
                        }
                        if (!Directory.Exists(mediaPath)) Directory.CreateDirectory(mediaPath);

                        Utils.Log(path);

                        Utils.Log("Downloading...");

                        // The captured previous value limits logging to one line per whole-percent
                        // change.
                        int previous = 0;
                        wc.DownloadProgressChanged += (object sender, DownloadProgressChangedEventArgs e) =>
                        {
                            int progressPercentage = e.ProgressPercentage;
                            if (progressPercentage != previous)
                            {
                                previous = progressPercentage;
                                string progressText = $"{progressPercentage} %";
                                Utils.Log($"{Humanizer.Bytes.ByteSize.FromBytes(e.BytesReceived).ToString("#.##")} / {Humanizer.Bytes.ByteSize.FromBytes(e.TotalBytesToReceive).ToString("#.##")} - {progressText}");
                            }
                        };

                        // The title lookup result is only logged; it does not affect the download
                        // or the upload.
                        if (this.TheFile?.IMDbID is { } imdbId)
                        {
                            var movie = await IMDbMather.GetMovieBasicAsync(null, imdbId);
                            if (movie is { })
                            {
                                Utils.Log($"Got from TryScorpioSearchAsync: {movie.IMDbId} {movie.Title} {movie.Year}");
                            }
                        }
                        else if (new FileInfo(path).Name is { } name)
                        {
                            var movie = await IMDbMather.GetMovieBasicAsync(name, null);
                            if (movie is { })
                            {
                                Utils.Log($"Got from TryScorpioSearchAsync: {movie.IMDbId} {movie.Title} {movie.Year}");
                            }
                        }

                        // Progress is reported as 0.3 before the download, 0.9 after it, 0.95
                        // after the upload and 1 at the end.
                        Utils.Progress(0.3);
                        await wc.DownloadFileTaskAsync($"{sourceUrl!}", path);
                        Utils.Progress(0.9);
                        Utils.Log("DownloadCompleted.");

                        if (this.GoogleTargetRuntimeConfigID.IsNotEmptyItems())
                        {
                            await new FolderGoogleDriveUploaderTask()
                            {
                                TargetRuntimeConfigID = this.GoogleTargetRuntimeConfigID,
                                SkipMediaIndex = true,
                                SourceFolderFile = path,
                            }.RunAsync(parameter);
                        }
                        else
                        {
                            await new SyncLocalGoCloudTask()
                            {
                                LocalFile = path,
                                Account = Account,
                            }.RunAsync(parameter);
                        }

                        // The local copy is removed once it has been uploaded.
                        if (this.TheFile is { }) File.Delete(path);

                        Utils.Progress(0.95);

                        // Counts from 60 down to 1, blocking the thread for one second per step
                        // before Uploaded is set.
                        foreach (var second in Enumerable.Range(1, 60).Reverse())
                        {
                            Thread.Sleep(1000);

                            Utils.Log($"Counting down...: {second}/{60}");
                        }

                        this.Uploaded = true;

                        Utils.Progress(1);

                        // The report runs only when TheFile is null.
                        if (this.TheFile is null)
                        {
                            await TryReportAsync(filename!);
                        }
                    }
                    finally
                    {
                        // Releases the filename lock even when the download or the upload throws.
                        await this._cache.DeleteAsync(preLocalFile);
                    }
                }
            }
            else
            {
                Utils.Log($"Canceled: {preLocalFile}");
            }
        }
        finally
        {
            // Always clears the run marker, so the next run with this suffix can start.
            await this._cache.DeleteAsync(concurrentKey);
        }
    }

    /// <summary>
    /// Sends a GET to the report endpoint with the escaped filename, using a new HttpClient with a
    /// 3-minute timeout. It returns true only on a success status with no "x-onedrive-from" header
    /// and a non-empty body. Exceptions from the request propagate to the caller.
    /// </summary>
    private static async Task<bool> TryReportAsync(string filename)
    {
        var http = new HttpClient();
        http.Timeout = TimeSpan.FromMinutes(3);

        Utils.Log("Report...");

        var requestUri = $"http://gcp5.mediacloud.example:9200/cdn/Drive/" + Uri.EscapeDataString(filename);
        var response = await http.GetAsync(requestUri);
        if (response.IsSuccessStatusCode && response.Headers.Contains("x-onedrive-from") is false)
        {
            var s = await response.Content.ReadAsStringAsync();
            if (s.IsNotEmptyItems())
            {
                Utils.Log(s);
                Utils.Log("ReportCompleted.");
                return true;
            }
        }

        Utils.Log("Report Failed.");
        return false;
    }
}
