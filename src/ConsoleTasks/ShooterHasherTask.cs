/*
 * Two task entry points that both hand the same parameter to AllPendingShooterHashTask; the
 * trailer variant sets IsTrailerOrLevel30 first.
 */
using System;
using System.Threading.Tasks;

namespace consoletasks
{
    public class ShooterHasherTask : ITask
    {
        public async Task RunAsync(string parameter)
        {
            await new AllPendingShooterHashTask().RunAsync(parameter);
        }
    }
    public class ShooterHasherTrailerTask : ITask
    {
        public async Task RunAsync(string parameter)
        {

            await new AllPendingShooterHashTask() { IsTrailerOrLevel30 = true }.RunAsync(parameter);
        }
    }

}
