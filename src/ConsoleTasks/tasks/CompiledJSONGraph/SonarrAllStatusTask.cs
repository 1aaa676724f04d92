/*
 * Publishes the full Sonarr series list and two differences against the published availability
 * list. First the Sonarr series are pushed as SonarrStatusAll. Then the availability list is read
 * back from the GetTVShowStatusAll file as IMDbTVSeriesAvailibilityDTO items, the type
 * TVShowStatusAllTask pushes. Series are matched by IMDb ID: Sonarr series absent from that list
 * go out as SonarrFullfilledAll, and list entries absent from Sonarr go out as SonarrNotInYetAll.
 * A null or empty Sonarr result ends the run before any push.
 */
using dalnefen.Toolkit14.Sonarr;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
namespace consoletasks.tasks.CompiledJSONGraph
{
    class SonarrAllStatusTask : ITask
    {
        dalnefen.Toolkit14.IGlobalCache _cache = new dalnefen.Toolkit14.GCPGlobalCache();

        public async Task RunAsync(string parameter)
        {
            SonarrSeries[] alltitlesonarr = await new dalnefen.Toolkit14.Sonarr.SonarrService("home.media.example", "YOUR_SONARR_API_KEY", 8990).GetAllAsync();

            // Returning here means none of the three indexes is pushed, and the file download
            // below never happens.
            if(alltitlesonarr == null || alltitlesonarr.Any() == false)
            {
                Utils.Log($"{nameof(SonarrAllStatusTask)}: Sonarr API returned null/empty. Skipping.");
                return;
            }

            {
                // This push comes before the comparison, so it still happens if the availability
                // file is missing or empty.
                bool result = await Utils.PushMediaIndex("SonarrStatusAll", "CompiledJSONGraph", alltitlesonarr.ToJSONString());
                Utils.Log(result.ToString());
            }

            // Only the first array element is used, and the as-cast gives null when that element
            // is not a JSON object.
            JObject statusEntry = (await dalnefen.ScorpioPlayer.Core.Extension.GetUrlStringAsync($"https://files.media.example/dl/files/tsv/ixrevik_utils_getmediaindexvaluebyid_GetTVShowStatusAll/0.json")).FromJSONObject<JArray>().FirstOrDefault() as JObject;
            // Reads the "JSON" property of the first array element; an empty array, or an element
            // without it, gives null and nothing more is pushed.
            string statusJson = statusEntry?.Property("JSON")?.Value.ToString();

            if (statusJson.IsNotEmptyItems())
            {
                var items = statusJson.FromJSONObject<IMDbTVSeriesAvailibilityDTO[]>();

                {
                    // Contains on a List is a linear scan, so each check below costs one pass over
                    // these IDs.
                    List<string> pendingimdbids = items.Select(c => c.IMDbID).ToList();

                    // Publishes the tracked series missing from the availability items, when there
                    // are any.
                    var fullfilled = alltitlesonarr.Where(c => pendingimdbids.Contains(c.imdbId) == false).ToArray();
                    if (fullfilled.IsNotEmptyItems())
                    {
                        bool result = await Utils.PushMediaIndex("SonarrFullfilledAll", "CompiledJSONGraph", fullfilled.ToJSONString());
                        Utils.Log(result.ToString());
                    }
                }
                {
                    // Example: Sonarr holds tt1 and tt2, and the list holds tt2 and tt3; then
                    // fullfilled is tt1 and notInYet is tt3.
                    List<string> pendingimdbids = alltitlesonarr.Select(c => c.imdbId).ToList();

                    var notInYet = items.Where(c => pendingimdbids.Contains(c.IMDbID) == false).ToArray();
                    if (notInYet.IsNotEmptyItems())
                    {
                        bool result = await Utils.PushMediaIndex("SonarrNotInYetAll", "CompiledJSONGraph", notInYet.ToJSONString());
                        Utils.Log(result.ToString());
                    }
                }
            }
        }
    }
}
