using dalnefen.ScorpioPlayer.Core.ConsoleTasks;
using MoviesFinder;

namespace consoletasks;

/// <summary>
/// Uploads one local file to the downloads folder of the account's OneDrive.
/// </summary>
class SyncLocalGoCloudTask : ITask
{
    public string LocalFile { get; set; }

    public ODriveAccount? Account { get; set; }

    public string TargetFolder { get; set; } = "downloads";

    public async Task RunAsync(string parameter)
    {
        if (Account is null) throw new ArgumentNullException(nameof(Account));
        var client = GraphLib.GetGraphServiceClient(Account.ClientId, Account.Password, Account.RToken);
        await GraphLib.UploadFileAsync(client, LocalFile, null, TargetFolder);
    }
}
