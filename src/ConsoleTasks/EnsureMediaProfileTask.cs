/*
 * Builds media profiles for tracked files recorded as having none, guarded by a six-hour lock
 * entry in the global cache. It downloads a JSON list, orders it newest first, and handles one
 * item every twelve seconds unless a debugger is attached. Each item first checks a per-Id marker
 * index and is skipped if a marker exists. Otherwise it looks for a download link, first through a
 * drive URL for "tt…mp4" names and then through the CDN helper, and generates a profile from that
 * link. A null profile writes the marker so later runs skip the item. The loop stops after a fixed
 * number of successes, and the lock entry is removed in finally.
 */
using dalnefen.Toolkit14;
using Humanizer;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace consoletasks;

public class EnsureMediaProfileTask : ITask
{
    IGlobalCache _cache = new GCPGlobalCache();

    public async Task RunAsync(string parameter)
    {
        var debugKey = string.Empty;
        if (Debugger.IsAttached)
        {
            debugKey = Guid.NewGuid().ToString();
        }
        // The "2" suffix makes this a separate key from any other lock name.
        var lockKey = "ConsoleTasks_EnsureMediaProfileTask2" + debugKey;
        if (await _cache.GetStringAsync(lockKey) == null)
        {
            try
            {
                await _cache.SetStringAsync(lockKey, lockKey, TimeSpan.FromHours(6));
                var remoteIndex = await "http://gcp.media.example/dl/files/tsv/ixrevik_utils_trackedmediaprofileempty_get/0.json".GetUrlStringAsync();
                if (remoteIndex.IsNotEmptyItems())
                {
                    // Sorting by RecordCreated descending means the newest entries are handled
                    // first when the success cap ends the loop.
                    var trackingMediaProfile_EmptyList = remoteIndex.FromJSONObject<Model[]>().OrderByDescending(c => c.RecordCreated).ToArray();
                    int counter = 0;
                    Utils.Log("Items: " + trackingMediaProfile_EmptyList.Length);
                    foreach (var item in trackingMediaProfile_EmptyList)
                    {
                        if (!Debugger.IsAttached)
                        {
                            // The twelve-second pause runs before every item, skipped ones
                            // included; it is left out only under a debugger.
                            await Task.Delay(12_000);
                        }
                        Console.WriteLine();
                        Utils.Log("========Getting CDN Link for: " + item.FileName + " ========");
                        // The key uses a stable hash of Id, so the same item maps to the same
                        // marker across processes and runs.
                        string profileLevel30map = $"IXREVIK_MediaVaultMediaProfileEmpty_{item.Id.GetStringStableHashCode()}";
                        var profileLevel30 = await Utils.GetIndexAsync(profileLevel30map);
                        if (profileLevel30.IsNotEmptyItems())
                        {
                            Utils.Log("========MediaVault Media Profile Empty Skipped========");
                            continue;
                        }

                        string downloadLink = null;
                        // Only names such as "tt123.mp4" try the drive route; the request URL adds
                        // ".mp4" to the full file name again.
                        if (item.FileName.StartsWith("tt") && item.FileName.EndsWith(".mp4"))
                        {
                            string driveLink = await $"http://gcp.media.example/cdn/Drive/tls/{item.FileName}.mp4?redirect=false&preferHighSpped=false".GetUrlStringAsync();
                            if (driveLink.IsNotEmptyItems())
                            {
                                downloadLink = driveLink;
                            }
                        }

                        // An empty drive response, or a name that does not match, falls back to
                        // the CDN lookup.
                        if (downloadLink.IsEmptyItems())
                        {
                            downloadLink = await Utils.GetCDNLinkAsync(item.FileName, keepLinkRequestHeaders: false, skipSharePoint: false);
                        }
                        if (downloadLink.IsNotEmptyItems())
                        {
                            Utils.Log("========Got CDN Link ========");
                            Utils.Log("========Generate Media Profile ========");

                            var mediaProfile = await dalnefen.Toolkit14.Utils.GenerateMediaProfileAsync(downloadLink, false);

                            if (mediaProfile != null)
                            {
                                Utils.Log("========Got Media Profile ========");
                                // Post-increment: counter is 0 at the first success, so the 22nd
                                // success finds 21 > 20 and stops the loop.
                                if (counter++ > 20)
                                {
                                    break;
                                }
                                continue;
                            }
                            else
                            {
                                // A marker is written only when a link was found but no profile
                                // came back; a missing link writes none, so that item is tried
                                // again next run.
                                if (profileLevel30.IsEmptyItems())
                                {
                                    // save to index level30 profile empty
                                    await Utils.SaveIndexAsync(profileLevel30map, item.Id);
                                }
                            }
                        }
                        else
                        {
                            Utils.Log("========MediaVault CDN Link Empty========");
                        }
                    }
                }

            }
            finally
            {
                await _cache.DeleteAsync(lockKey);
            }
        }
    }

    /// <summary>
    /// Entries of the downloaded JSON list; Id keys the skip marker, FileName drives the link
    /// lookup and RecordCreated sets the order.
    /// </summary>
    public class Model
    {
        public string Id { get; set; }

        public string Path { get; set; }

        public string FileName { get; set; }

        public string RID { get; set; }

        public DateTime RecordCreated { get; set; }
    }
}
