/*
 * Runs the TV-series backup against a fixed runtime config, with a fixed user ID used for the
 * target-status lookup.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using dalnefen.Toolkit14;
using static consoletasks.Utils;

namespace consoletasks;

class BackupTVSeriesTask : ITask
{
    public async Task RunAsync(string parameter)
    {
        await new BackupTVSeriesBaseTask
        {
            TargetRuntimeConfigID = "a85b2fba-ebb8-4681-b5fe-300b41f6ff53",
            TargetUserID = "c1b54369-adde-4229-af34-8ed3571b2236"
        }.RunAsync(parameter);
    }

    private IGlobalCache _cache = new GCPGlobalCache();
}
