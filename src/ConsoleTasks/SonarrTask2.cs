/*
 * Syncs a watchlist of TV titles from SQL into Sonarr, guarded by a cache entry that acts as a
 * lock. RunAsync returns at once if the lock key exists. Otherwise it sets the key for 30 minutes,
 * marks every series already in Sonarr as monitored, and adds each watchlist title not yet in
 * Sonarr with the named quality profile. The finally block removes the key, so a failure mid-run
 * still releases the lock.
 */
using dalnefen.Toolkit14;
using dalnefen.Toolkit14.Sonarr;
using Dapper;
using System.Data.SqlClient;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace consoletasks
{
    internal class SonarrTask2 : PlaylistBaseTask, ITask
    {
        private IGlobalCache _cache = new GCPGlobalCache();

        public async Task RunAsync(string parameter)
        {
            var conn = new SqlConnection(connectionString);

            var suffix = string.Empty;
            // Under a debugger the key gets a fresh GUID, so a debug run never sees a lock held by
            // another run and never blocks one.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                suffix = Guid.NewGuid().ToString();
            }
            var lockKey = "ConsoleTasks_SonarrTask" + suffix;


            // Returning here, before the try, leaves an existing lock untouched for the run that
            // owns it to delete.
            if (await _cache.GetStringAsync(lockKey) != null)
            {
                return;
            }
            try
            {
                var service = new SonarrService("sonarr.example", "SONARR_API_KEY", 8989);
                var profiles = await service.GetAllProfileAsync();
                var profile = profiles.Where(c => c.Name == "HD-720p - Low").FirstOrDefault();

                // The lock is written only after the profile lookup; if that lookup throws, the
                // finally block still deletes the key.
                await _cache.SetStringAsync(lockKey, "0", TimeSpan.FromMinutes(30));

                //first do monitoring

                //query wl
                var sql = $@"select TOP 100 [tconst] FROM [{DbNameMap["title_basics_tsv_gz"]}].[dbo].[title_basics_tsv_gz] A
                             where (titleType = 'tvSeries' or titleType = 'tvMiniSeries') and  tconst COLLATE DATABASE_DEFAULT in (select P4 FROM [Lookup].[dbo].[KeyValues] where P1 = 'Watchlist')";
                var watchlist = conn.Query<string>(sql).ToList();
                var allSeries = await service.GetAllAsync();
                foreach (var item in allSeries)
                {
                    await service.MonitorAllAsync(item.id);
                }


                foreach (var imdbId in watchlist)
                {
                    // Titles already in Sonarr, matched by IMDb id, are skipped so that no series
                    // is added twice.
                    if (allSeries.IsNotEmptyItems() && allSeries.Any(c => c.imdbId == imdbId))
                    {
                        continue;
                    }


                    var movieBasic = await Utils.GetBasic(imdbId);

                    var result = await service.SearchAsync(movieBasic.Title, imdbId);

                    if (result != null)
                    {
                        Utils.Log($"sonarr SearchAsync: {movieBasic.Title} - {imdbId}");
                        result.profileId = profile.Id;
                        await service.AddToWatchlistAsync(result);
                    }
                    else
                    {
                        Utils.Log($"No result: {movieBasic.Title} - {movieBasic.Year}");

                    }



                }
            }
            finally
            {
                await _cache.DeleteAsync(lockKey);

            }
        }
    }
}
