/*
 * Holds two entry tasks for one runtime config, the support-email user and build definition "35".
 * One runs the movie sync base task. The other runs the TV-series sync base task with
 * OnlyReturnsNew set to false, and each passes its own class name as SourceTaskName.
 */
using System.Threading.Tasks;
using dalnefen.Toolkit14;
using Azure.Messaging.ServiceBus;
using static consoletasks.Utils;
using Python.Runtime;

namespace consoletasks;

class DalnefenMoviesSyncGoCloudTask : ITask
{
    public async Task RunAsync(string parameter)
    {
        await new MoviesSyncGoCloudBaseTask
        {
            RuntimeConfigIDs = "b654cff2-4c1d-41dc-be89-042360255843",
            UserID = Consts.SupportEmailUserId,
            SourceTaskName = nameof(DalnefenMoviesSyncGoCloudTask),
            BuildDefID = "35",
        }.RunAsync(parameter);
    }
}

class DalnefenSyncGoCloudTask : ITask
{
    public async Task RunAsync(string parameter)
    {
        await new TVSeriesSyncGoCloudBaseTask
        {
            OnlyReturnsNew = false,
            RuntimeConfigIDs = "b654cff2-4c1d-41dc-be89-042360255843",
            UserID = Consts.SupportEmailUserId,
            SourceTaskName = nameof(DalnefenSyncGoCloudTask),
            BuildDefID = "35",
        }.RunAsync(parameter);
    }
}
