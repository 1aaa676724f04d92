/*
 * Runs the movie sync base task over three runtime config IDs, given as one comma-separated
 * string, for a fixed user, with onlyReturnsNew set and build definition "56".
 */
using System.Threading.Tasks;
using static consoletasks.Utils;

namespace consoletasks;

class PartnerMoviesRestoreSyncGoCloudTask : ITask
{
    public async Task RunAsync(string parameter)
    {
        await new MoviesSyncGoCloudBaseTask
        {
            RuntimeConfigIDs = "67f7ee4e-a8ec-42dd-b3ae-2c8152b29bba,65559fb5-f615-43b2-b80d-c8f5cbfd11f5,e997241b-3e3d-4750-af35-3f34fd71bd37",
            UserID ="c1b54369-adde-4229-af34-8ed3571b2236",
            onlyReturnsNew = true,
            SourceTaskName = nameof(PartnerMoviesRestoreSyncGoCloudTask),
            BuildDefID = "56",
        }.RunAsync(parameter);
    }
}
