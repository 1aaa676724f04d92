/*
 * Clears broken media-profile entries, guarded by a lock entry in the shared global cache so
 * overlapping runs skip the work. The task fetches a TSV index and continues only if it is
 * non-empty. It then has Application Insights read that same TSV as external data, projecting
 * three columns into Model rows. For each row it sends a DELETE to the function host and then
 * requests a per-file URL, logging the response. The lock entry is removed in a finally block
 * whether the loop completes or throws.
 */
using dalnefen.Toolkit14;
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace consoletasks;

public class DeleteMediaProfileBrokenTask : ITask
{
    IGlobalCache _cache = new GCPGlobalCache();

    public async Task RunAsync(string parameter)
    {
        // Under a debugger a fresh GUID is added to the key, so a debug run neither waits for nor
        // blocks the shared production lock.
        var debugKey = string.Empty;
        if (Debugger.IsAttached)
        {
            debugKey = Guid.NewGuid().ToString();
        }
        var lockKey = "ConsoleTasks_DeleteMediaProfileBrokenTask" + debugKey;
        // The lookup and the later set are separate calls, so the lock only keeps out runs that
        // start after the entry is written.
        if (await _cache.GetStringAsync(lockKey) == null)
        {
            try
            {
                // The three-hour expiry frees the lock if the process dies before the finally
                // block runs.
                await _cache.SetStringAsync(lockKey, lockKey, TimeSpan.FromHours(3));
                var remoteIndex = await "http://gcp.media.example/dl/files/tsv/ixrevik_utils_noprofile_empty/0.tsv".GetUrlStringAsync();
                // The downloaded text is only tested for emptiness; the rows come from the query
                // below, which reads the same URL.
                if (remoteIndex.IsNotEmptyItems())
                {
                    var ai = new ApplicationInsights();
                    // Columns c1 to c3 become IMDbID, Size and FileName; the other ten columns are
                    // declared only so the TSV parses.
                    Model[] items = await ai.QueryAsync<Model>(
                        $$"""
                        externaldata(c1: string, c2: string, c3: string, c4: string, c5: string, c6: string, c7: string, c8: string, c9: string, c10: string, c11: string, c12: string, c13: string)
                                                                              [
                                                                              @'http://gcp.media.example/dl/files/tsv/ixrevik_utils_noprofile_empty/0.tsv'
                                                                              ] with (format='tsv')
                                                                              | project IMDbID=c1, Size=c2, FileName=c3
                        """
                        );
                    Utils.Log("Items: " + items.Length);

                    foreach (var item in items)
                    {
                        // A new client is created and disposed for each item, with a 360-second
                        // timeout for slow deletes.
                        using var http = new HttpClient();
                        http.Timeout = TimeSpan.FromSeconds(360);
                        Utils.Log("Deleting Item: " + item.ToJSONString());
                        using var deleteResponse = await http.DeleteAsync("https://" + Consts.MFuncHostName + "/api/users/any/api/finder/getregularlink?id=" + Uri.EscapeDataString(item.FileName));
                        if (deleteResponse.IsSuccessStatusCode)
                        {
                            // FileName is escaped here as in the API call above.
                            var delete = await ("http://gcp.media.example/dl/files/tsv/ixrevik_utils_noprofiledelete_" + Uri.EscapeDataString(item.FileName) + "/0.tsv").GetUrlStringAsync();
                            Utils.Log($">>>>>>Delete Item: {delete} - {item.ToJSONString(true, true)}");
                        }
                        else
                        {
                            // A failed DELETE still requests the same per-file URL, but the log
                            // omits the item details.
                            var delete = await ("http://gcp.media.example/dl/files/tsv/ixrevik_utils_noprofiledelete_" + Uri.EscapeDataString(item.FileName) + "/0.tsv").GetUrlStringAsync();
                            Utils.Log($">>>>>>Delete Item: {delete}");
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
    /// Property names match the projected column names, so the query result binds to them.
    /// </summary>
    class Model
    {
        public string IMDbID { get; set; }

        public long Size { get; set; }

        public string FileName { get; set; }
    }
}
