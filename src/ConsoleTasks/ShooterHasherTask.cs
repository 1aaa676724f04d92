using System;
using System.Threading.Tasks;

namespace consoletasks
{
    public class ShooterHasherTask : consoletasks.ITask
    {
        public async Task RunAsync(string parameter)
        {
            // Runs the pending-hash job with its default settings.
            var rt = new consoletasks.AllPendingShooterHashTask();
            await rt.RunAsync(parameter);
        }
    }
    public class ShooterHasherTrailerTask : consoletasks.ITask
    {
        public async Task RunAsync(string parameter)
        {

            // Same job as ShooterHasherTask, with IsTrailerOrLevel30 set to true.
            var at = new consoletasks.AllPendingShooterHashTask() { IsTrailerOrLevel30 = true };
            await at.RunAsync(parameter);
        }
    }

}
