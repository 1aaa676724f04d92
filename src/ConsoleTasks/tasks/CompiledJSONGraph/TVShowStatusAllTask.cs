/*
 * Ranks partly available TV series and publishes them as GetTVShowStatusAll. It reads an index of
 * series files and asks a status endpoint about their distinct IMDb IDs. It keeps only available
 * episodes and groups them per series into an IMDbTVSeriesAvailibility, whose Progress is
 * fulfilled over total. Series are ordered by Progress descending, with ties broken by position in
 * an IMDb sort, and complete ones are dropped. The rest become DTOs, which are logged one by one
 * and pushed as a single JSON array.
 */
using dalnefen.Toolkit14;
using Dapper;
using Newtonsoft.Json.Linq;
using dalnefen.ScorpioPlayer.Core.IMDb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace consoletasks.tasks.CompiledJSONGraph
{
    class TVShowStatusAllTask : ITask
    {
        dalnefen.Toolkit14.IGlobalCache _cache = new dalnefen.Toolkit14.GCPGlobalCache();

        public async Task RunAsync(string parameter)
        {
            var tvseriesarray = (await dalnefen.ScorpioPlayer.Core.Extension.GetUrlStringAsync($"https://files.media.example/dl/files/tsv/ixrevik_utils_getshowseriesindexfiles_all/0.json"))
                .FromJSONObject<IndexTypeFile[]>();

            var alltvseriesitems = await Utils.GetTVShowStatus($"http://{Consts.SPIMDbHostName}/api/AAA/GetTVShowStatus", tvseriesarray.Select(c => c.IMDbID).Distinct().ToArray(), true);

            // IndexOf returns -1 for an ID missing here, so such a series sorts ahead of others
            // with equal Progress.
            List<string> sortedlist = (await dalnefen.ScorpioPlayer.Core.IMDb.IMDbService.TrySortByAsync(alltvseriesitems.Select(c => c.IMDbID).Distinct().ToArray(), "ByIMDb")).ToList();

            // Unavailable episodes are filtered out before grouping, so they count as neither
            // fulfilled nor missing.
            var available = alltvseriesitems.Where(c => c.Available);

            // Dropping Progress 1 removes series with no missing available episodes, so every
            // remaining series has at least one entry in Missing.
            var availabilities = available.GroupBy(c => c.IMDbID)
                .Select(c => new IMDbTVSeriesAvailibility { IMDbID = c.Key, Fullfilled = c.Where(c => c.Fullfilled).ToArray(), NotAvailable = c.Where(c => c.Fullfilled == false).ToArray(), }).OrderByDescending(c => c.Progress).ThenBy(c => sortedlist.IndexOf(c.IMDbID)).Where(c => c.Progress != 1).ToArray();

            Utils.Log(Environment.NewLine);

            var dtos = availabilities.Select(c => new IMDbTVSeriesAvailibilityDTO(c)).ToArray();

            foreach (var dto in dtos)
            {
                Utils.Log(dto.ToJSONString());
            }

            string jsonstr = dtos.ToJSONString();

            bool result = await Utils.PushMediaIndex("GetTVShowStatusAll", "CompiledJSONGraph", jsonstr);
           
            Utils.Log(result.ToString());
        }
    }

    public class IMDbTVSeriesAvailibility
    {
        public string IMDbID { get; set; }
        public IMDbIDEpisodeStatus[] Fullfilled { get; set; }
        public IMDbIDEpisodeStatus[] NotAvailable { get; set; }

        /// <summary>
        /// Example: 3 fulfilled and 1 not available gives 3 / 4 = 0.75. With both arrays empty or
        /// null, the double division 0 / 0 yields NaN; groups from GroupBy always have at least one
        /// episode.
        /// </summary>
        public double Progress
        {
            get
            {
                double all = Fullfilled?.Length ?? 0;
                double remain = NotAvailable?.Length ?? 0;

                return all / (all + remain);
            }
        }
    }

    public class IMDbTVSeriesAvailibilityDTO
    {
        public IMDbTVSeriesAvailibilityDTO() { }

        public IMDbTVSeriesAvailibilityDTO(IMDbTVSeriesAvailibility item)
        {
            IMDbID = item.IMDbID;

           
            // Progress 0.75 becomes "75.00 %".
            Percentage = (item.Progress*100).ToString("0.00")+" %";

            // Seasons ascend and episodes descend within a season, e.g. "S1 E5", "S1 E2", "S2 E1";
            // a null NotAvailable throws here.
            Missing = item.NotAvailable.OrderBy(c=>c.Season).ThenByDescending(c=>c.Episode).Select(c=>$"S{c.Season} E{c.Episode}").ToArray();
        }

        public string IMDbID { get; set; }

        public string Percentage { get; set; }

        public string[] Missing { get; set; }
    }
}
