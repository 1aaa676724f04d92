/*
 * Downloads better versions of trailers whose media profile is marked low quality, under a
 * two-hour lock entry named after the class. Duplicate lines from the TSV index are dropped, and
 * the list goes through Shuffle before each line is passed to the YouTube downloader.
 */
using dalnefen.Toolkit14;
using Humanizer;
using System.Diagnostics;

namespace consoletasks;

internal class TrailerLowQualityTask : ITask
{
    IGlobalCache _cache = new GCPGlobalCache();

    /// <summary>
    /// Defaults to false, which the downloader receives as its download-missing flag.
    /// </summary>
    public bool DownloadMissing { get; set; } = false;

    public async Task RunAsync(string parameter)
    {
        if (await _cache.GetStringAsync(nameof(TrailerLowQualityTask)) == null)
        {
            // Started before the lock is set, so the time budget also counts the index download.
            Stopwatch watch = Stopwatch.StartNew();

            try
            {
                await _cache.SetStringAsync(nameof(TrailerLowQualityTask), nameof(TrailerLowQualityTask), TimeSpan.FromHours(2));
                var remoteIndex = await "http://gcp.media.example/dl/files/tsv/ixrevik_utils_mediaprofilelowtrailer_get/0.tsv"
                    .GetUrlStringAsync();
                if (remoteIndex.IsNotEmptyItems())
                {
                    var allPaths = remoteIndex.Split("\r\n").Distinct().ToList();
                    allPaths.Shuffle();
                    foreach (string item in allPaths)
                    {
                        // The 50-minute limit is checked only before each item, so a download
                        // already running can push past it.
                        if (watch.Elapsed.TotalMinutes > 50)
                        {
                            break;
                        }
                        // Logs elapsed time in readable form, such as "12 minutes", before each
                        // download.
                        Utils.Log(watch.Elapsed.Humanize());
                        Utils.YoutubeDownload.Init();
                        await Utils.YoutubeDownload.DownloadItem(parameter, item, DownloadMissing);
                    }
                }
            }
            finally
            {
                await _cache.DeleteAsync(nameof(TrailerLowQualityTask));
            }
        }
    }
}
