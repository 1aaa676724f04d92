/*
 * Runs the movie backup against the partner Google runtime config. The base task treats it as
 * Google Drive only if that group is KEYVAULT with a Google note.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using dalnefen.Toolkit14;
using static consoletasks.Utils;

namespace consoletasks;

class BackupMoviesToGoolgeDriveTask : ITask
{
     public async Task RunAsync(string parameter)
    {
        await new BackupMoviesBaseTask
        {
            TargetRuntimeConfigID = Consts.PartnerBackupMoviesGoogleRuntimeConfigId,
            TargetUserID = "c1b54369-adde-4229-af34-8ed3571b2236"
        }.RunAsync(parameter);
    }

    private IGlobalCache _cache = new GCPGlobalCache();
}
