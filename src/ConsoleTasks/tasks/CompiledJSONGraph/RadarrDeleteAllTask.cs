/*
 * Fetches every movie from a fixed Radarr endpoint and deletes them one by one. Each delete is
 * awaited before the next, and each item is logged with its result. The parameter is ignored.
 */
using System;
using System.Threading.Tasks;

namespace consoletasks.tasks.CompiledJSONGraph
{
    class RadarrDeleteAllTask : ITask
    {
        dalnefen.Toolkit14.IGlobalCache _cache = new dalnefen.Toolkit14.GCPGlobalCache();

        public async Task RunAsync(string parameter)
        {
            var service=new dalnefen.Toolkit14.Sonarr.RadarrService("home.media.example", "YOUR_RADARR_API_KEY", 7879);

            var movies = await service.GetAllMoviesAsync();

            foreach (var item in movies)
            {
                var result = await service.DeleteAsync(item.Id);

                Utils.Log($"{item} - {result}");
            }
        }
    }
}
