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
        // Generate a random GUID
        var uid = System.Guid.NewGuid().ToString();
        // Check if a lock key exists in the cache
        var lockKey = "ConsoleTasks_FolderUploaderTask" + uid;
        // The key carries a fresh GUID on every run, so it differs each time and this check does
        // not stop two runs from overlapping.
        if (await _cache.GetStringAsync(lockKey) == null)
        {

            try
            {
                var auth = new OneDriveAuth();
                // When no settings group ID is set, the parameter is read as base64-encoded JSON
                // of OneDriveAuth, and only its Id is used from it.
                if (TargetRuntimeConfigID.IsEmptyItems())
                {
                    var paramAuth = parameter.FromBase64().FromJSONObject<OneDriveAuth>();
                    if (paramAuth.Id.IsNotEmptyItems() && TargetRuntimeConfigID.IsEmptyItems())
                    {
                        TargetRuntimeConfigID = paramAuth.Id;
                    }
                }
                // Without a group ID, auth keeps null credentials and the Graph client below is
                // built with those nulls.
                if (TargetRuntimeConfigID.IsNotEmptyItems())
                {
                    // The settings group must hold ClientId and ClientSecret; the dictionary
                    // indexer throws if either key is absent.
                    var groupJson = await ("https://" + Consts.MFuncHostName + "/api/getgroup?id=" + TargetRuntimeConfigID).GetUrlStringAsync();
                    if (groupJson.IsNotEmptyItems())
                    {
                        var settingsGroup = groupJson.FromJSONObject<dalnefen.Toolkit14.SetttingsGroup>();
                        auth.ClientId = settingsGroup.RuntimeSettings["ClientId"];
                        auth.ClientSecret = settingsGroup.RuntimeSettings["ClientSecret"];
                        // The refresh token may be stored under either key spelling; if neither
                        // key exists the indexer throws.
                        if (settingsGroup.RuntimeSettings.ContainsKey("RefreshToken"))
                        {
                            auth.RToken = settingsGroup.RuntimeSettings["RefreshToken"];
                        }
                        else
                        {
                            auth.RToken = settingsGroup.RuntimeSettings["refresh_token"];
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
                    var client = GraphLib.GetGraphServiceClient(auth.ClientId, auth.ClientSecret, auth.RToken);
                    // This listing of the drive root is not used; it makes a Graph call before the
                    // upload starts.
                    _ = await client.Me.Drive.Root.Children.Request().GetAsync();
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
                    var client = GraphLib.GetGraphServiceClient(auth.ClientId, auth.ClientSecret, auth.RToken);
                    _ = await client.Me.Drive.Root.Children.Request().GetAsync();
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
