/*
 * Each wrapper task either picks a list mode through P2 ("all", "featured" or "pending") or sets
 * ids, and then hands off to DownloadTask. DownloadTask has two paths. With a single IMDbId it
 * sends a download request for that title. Otherwise it fetches the JSON id list for its mode,
 * sorts it if it can, and sends a request for at most 200 ids. Every request goes through
 * DownloadAsync, which records each id in a global cache so the same id is not sent again for
 * seven days.
 */
using dalnefen.Toolkit14;

namespace consoletasks
{
    class DownloadAllTask : ITask
    {
        public async Task RunAsync(string parameter)
        {
            await new DownloadTask() { P2 = "all" }.RunAsync(parameter);
        }
    }
    class DownloadFeaturedTask : ITask
    {
        public async Task RunAsync(string parameter)
        {
            await new DownloadTask() { P2 = "featured" }.RunAsync(parameter);
        }
    }
    class DownloadPendingTask : ITask
    {
        public async Task RunAsync(string parameter)
        {
            await new DownloadTask() { P2 = "pending" }.RunAsync(parameter);
        }
    }

    class DownloadCustomTask : ITask
    {
        public async Task RunAsync(string parameter)
        {
            // The parameter is split on commas, and each entry is set as IMDbId on the same task
            // instance. The full parameter is still passed along, but DownloadTask.RunAsync does
            // not read it.
            var lines = parameter.Split(',');
            var task = new DownloadTask();
            foreach(var line in lines)
            {
                task.IMDbId = line;
                await task.RunAsync(parameter);
            }
        }
    }
    class DownloadTask : ITask
    {
        public string? P2 { get; set; }
        public string? IMDbId { get; set; }

        public async Task RunAsync(string parameter)
        {
            // The take cap applies twice: once to the sorted list and again in the loop. If
            // sorting returns nothing, the unsorted list is still capped at 200 by the loop's
            // Take.
            var take = 200;
            if (IMDbId.IsNotEmptyItems())
            {
                await DownloadAsync(IMDbId);
            }
            else
            {
                string type = "download";
                // A null P2 falls back to "pending". This is the case when a task is created with
                // only IMDbId and that id turns out empty.
                string mode = P2 ?? "pending";
                var imdbids = new string[] { };
                var content = await $"http://gcp.mediahub.example/dl/files/tsv/ixrevik_utils_{type}_{mode}/0.json".GetUrlStringAsync();
                if (content.IsNotEmptyItems())
                {
                    imdbids = content.FromJSONObject<IMDbIDSizeUri[]>().Select(c => c.IMDbID).ToArray();
                    // Sorting is a best-effort step. If it yields no items, the unsorted ids from
                    // the JSON stay in imdbids.
                    var sorted = await dalnefen.ScorpioPlayer.Core.IMDb.IMDbService.TrySortByAsync(imdbids, "ByIMDb");
                    if (sorted.IsNotEmptyItems())
                    {
                        imdbids = sorted.Take(take).ToArray();
                    }
                }
                if (imdbids.IsNotEmptyItems())
                {
                    foreach (var imdbId in imdbids.Take(take))
                    {
                        await DownloadAsync(imdbId);
                    }
                }
            }
        }

        public static async Task DownloadAsync(string imdbId)
        {
            var cache = new GCPGlobalCache();
            // The cache key is written only after the agent call returns, with a 7-day expiry. A
            // call that throws leaves no key, so that id is tried again on a later run.
            var key = $"DownloadTaskInvokeAgent_{imdbId}";
            var isInvoked = await cache.GetStringAsync(key);
            if (isInvoked.IsEmptyItems())
            {
                var content = $"do it, IMDB_ID is: {imdbId}";
                // The message is base64-encoded and then URL-escaped, because base64 output can
                // contain '+', '/' and '=', which would break the query string.
                var str = await $"https://gcp.mediahub.example/api/platform/websites/invokeagent?agent_name=imdb-download&pipe_text_base64={Uri.EscapeDataString(content.ToBase64())}".GetUrlStringAsync();
                Console.WriteLine(str);
                await cache.SetStringAsync(key
                    , "1", TimeSpan.FromDays(7));
            }
        }
    }
}
