using System;
using MoviesFinder;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace consoletasks;
/// <summary>
/// Uploads SourceFolder, which may be a single file or a directory, to the remote drive, then
/// queues a media-index run for the settings group unless SkipMediaIndex is set.
/// </summary>
class FolderOneDriveUploaderTask : ITask
{
    public string? SourceFolder { get; set; }
    public string? TargetFolder { get; set; } = "downloads";
    public string? TargetRuntimeConfigID { get; set; }
    public bool SkipMediaIndex { get; set; } = false;
    private dalnefen.Toolkit14.IGlobalCache _cache = new dalnefen.Toolkit14.GCPGlobalCache();
    private class OneDriveAuth
    {
        public string? RToken { get; set; }
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }

        public string? Id { get; set; }
    }
    public async Task RunAsync(string? parameter)
    {
        var uid = string.Empty;
        // Generate a random GUID
        uid = System.Guid.NewGuid().ToString();
        // Check if a lock key exists in the cache
        var lockKey = "ConsoleTasks_FolderUploaderTask" + uid;
        // The key carries a fresh GUID on every run, so it differs each time and this check does
        // not stop two runs from overlapping.
        if (await _cache.GetStringAsync(lockKey) == null)
        {

            try
            {
                var daut = new FolderOneDriveUploaderTask.OneDriveAuth();
                // When no settings group ID is set, the parameter is read as base64-encoded JSON
                // of OneDriveAuth, and only its Id is used from it.
                if (TargetRuntimeConfigID.IsEmptyItems())
                {
                    var ot14 = parameter.FromBase64().FromJSONObject<FolderOneDriveUploaderTask.OneDriveAuth>();
                    if (ot14.Id.IsNotEmptyItems() && TargetRuntimeConfigID.IsEmptyItems())
                    {
                        TargetRuntimeConfigID = ot14.Id;
                    }
                }
                // Without a group ID, daut keeps null credentials and the Graph client below is
                // built with those nulls.
                if (TargetRuntimeConfigID.IsNotEmptyItems())
                {
                    // The settings group must hold ClientId and ClientSecret; the dictionary
                    // indexer throws if either key is absent.
                    var newgr = await ("https://" + Consts.MFuncHostName + "/api/getgroup?id=" + TargetRuntimeConfigID).GetUrlStringAsync();
                    if (newgr.IsNotEmptyItems())
                    {
                        var o14 = newgr.FromJSONObject<dalnefen.Toolkit14.SetttingsGroup>();
                        daut.ClientId = o14.RuntimeSettings["ClientId"];
                        daut.ClientSecret = o14.RuntimeSettings["ClientSecret"];
                        // The refresh token may be stored under either key spelling; if neither
                        // key exists the indexer throws.
                        if (o14.RuntimeSettings.ContainsKey("RefreshToken"))
                        {
                            daut.RToken = o14.RuntimeSettings["RefreshToken"];
                        }
                        else
                        {
                            daut.RToken = o14.RuntimeSettings["refresh_token"];
                        }

                    }

                }

                var filePath = SourceFolder;
                // Check if the specified path is a file
                if (System.IO.File.Exists(filePath))
                {
                    WriteLine("Got File: " + filePath);
                    // The specified path is a file
                    // Upload the file to the target folder in the remote drive
                    var da = daut;
                    var client = GraphLib.GetGraphServiceClient(da.ClientId, da.ClientSecret, da.RToken);
                    // This listing of the drive root is not used; it makes a Graph call before the
                    // upload starts.
                    var discard = await client.Me.Drive.Root.Children.Request().GetAsync();
                    // Uses "Database/IXREVIK" only when TargetFolder has been set to null;
                    // otherwise the default is "downloads".
                    await GraphLib.UploadFileAsync(client, filePath, null, TargetFolder ?? "Database/IXREVIK");
                }
                // Check if the specified path is a directory
                else if (System.IO.Directory.Exists(filePath))
                {
                    WriteLine("Got Folder: " + filePath);
                    // The specified path is a directory
                    // Upload the folder and its contents to the remote drive
                    var da = daut;
                    var client = GraphLib.GetGraphServiceClient(da.ClientId, da.ClientSecret, da.RToken);
                    var discard = await client.Me.Drive.Root.Children.Request().GetAsync();
                    await GraphLib.UploadFolderAsync(client, filePath, TargetFolder);
                }
                else
                {
                    // The specified path does not exist
                    WriteLine("There is no: " + filePath);
                }
                // The index job is queued even when the path was missing and nothing was uploaded.
                if (TargetRuntimeConfigID.IsNotEmptyItems() && SkipMediaIndex == false)
                {
                    await dalnefen.Toolkit14.ServiceBusService.EnqueuePOST("runmediaindex", new Dictionary<string, string>
                    {
                        ["RuntimeConfigID"] = TargetRuntimeConfigID,
                    });
                }
            }
            finally
            {
                // Runs even when a step above throws, so the key is removed on every exit path.
                await _cache.DeleteAsync(lockKey);
            }
        }
    }
    public static void WriteLine(string message)
    {
        Utils.Log(message);
    }
}
