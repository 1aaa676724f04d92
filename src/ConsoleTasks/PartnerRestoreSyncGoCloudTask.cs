/*
 * Runs the TV-series sync base task over two comma-separated runtime config IDs for a fixed user.
 * OnlyReturnsNew and AlwaysSortByAirDate are both set, with build definition "41" and this class's
 * name as the source task.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using dalnefen.Toolkit14;
using static consoletasks.Utils;

namespace consoletasks;

class PartnerRestoreSyncGoCloudTask : ITask
{
    public async Task RunAsync(string parameter)
    {
        await new TVSeriesSyncGoCloudBaseTask
        {
            OnlyReturnsNew = true,
            AlwaysSortByAirDate = true,
            RuntimeConfigIDs = "a85b2fba-ebb8-4681-b5fe-300b41f6ff53,e5cdf73e-c3b6-47d1-b7c9-a11f452a34b9",
            UserID = "c1b54369-adde-4229-af34-8ed3571b2236",
            SourceTaskName = nameof(PartnerRestoreSyncGoCloudTask),
            BuildDefID = "41",
        }.RunAsync(parameter);
    }
}
