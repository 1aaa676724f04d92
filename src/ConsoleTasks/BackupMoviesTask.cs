/*
 * Runs the movie backup against the partner runtime config from Consts, with a fixed user ID that
 * keys the target-status lookup instead of the config ID.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using dalnefen.Toolkit14;
using static consoletasks.Utils;

namespace consoletasks;

class BackupMoviesTask : ITask
{
    public async Task RunAsync(string parameter)
    {
        await new BackupMoviesBaseTask
        {
            TargetRuntimeConfigID = Consts.PartnerBackupMoviesRuntimeConfigId,
            TargetUserID = "c1b54369-adde-4229-af34-8ed3571b2236"
        }.RunAsync(parameter);
    }

    private IGlobalCache _cache = new GCPGlobalCache();
}
