/*
 * Downloads trailers for recently browsed titles. A lock entry named after the class, with a
 * three-hour expiry, keeps overlapping runs out. The TSV index is split into lines, and each line
 * is passed with the parameter to the YouTube downloader, which is re-initialised before every
 * item.
 */
using dalnefen.Toolkit14;

namespace consoletasks;

internal class TrailerBrowsingTask : ITask
{
    IGlobalCache _cache = new GCPGlobalCache();

    /// <summary>
    /// Defaults to true, so items not held yet are downloaded too.
    /// </summary>
    public bool DownloadMissing { get; set; } = true;

    public async Task RunAsync(string parameter)
    {
        if (await _cache.GetStringAsync(nameof(TrailerBrowsingTask)) == null)
        {
            try
            {
                await _cache.SetStringAsync(nameof(TrailerBrowsingTask), nameof(TrailerBrowsingTask), TimeSpan.FromHours(3));
                var remoteIndex = await "http://gcp.media.example/dl/files/tsv/ixrevik_utils_level30_recentbrowse/0.tsv"
                    .GetUrlStringAsync();
                if (remoteIndex.IsNotEmptyItems())
                {
                    // Lines are split on CRLF only; a trailing CRLF leaves an empty last entry,
                    // which is passed on like any other line.
                    var allPaths = remoteIndex.Split("\r\n");
                    for (int i = 0; i < allPaths.Length; i++)
                    {
                        string item = allPaths[i];
                        Utils.YoutubeDownload.Init();
                        await Utils.YoutubeDownload.DownloadItem(parameter, item, DownloadMissing);
                    }
                }
            }
            finally
            {
                await _cache.DeleteAsync(nameof(TrailerBrowsingTask));
            }
        }
    }
}
