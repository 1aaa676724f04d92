/*
 * Uploads one local file to a Google Drive folder and can then queue a media-index job. When
 * TargetRuntimeConfigID is set, the folder id, token JSON, profile JSON and token file name are
 * read from that config group's runtime settings on the function host. The file is uploaded only
 * if it exists on disk. The index job is queued whenever a config id is given and SkipMediaIndex
 * is false, whether or not a file was uploaded.
 */
using dalnefen.Toolkit14;
using System;
using System.Threading.Tasks;

namespace consoletasks;

internal class FolderGoogleDriveUploaderTask : ITask
{
    IGlobalCache _cache = new GCPGlobalCache();

    public string SourceFolderFile { get; set; } 
    public string TargetRuntimeConfigID { get; set; }
    public bool SkipMediaIndex { get; set; }

    public async Task RunAsync(string parameter)
    {
        // A fresh GUID is added on every run, not only under a debugger, so no two runs share this
        // key.
        var debugKey = Guid.NewGuid().ToString();
        var lockKey = "ConsoleTasks_FolderGoogleDriveUploaderTask" + debugKey;
        if (await _cache.GetStringAsync(lockKey) == null)
        {
            try
            {
                GoogleDriveAuth defaultAuth = new GoogleDriveAuth();

                if (TargetRuntimeConfigID.IsNotEmptyItems())
                {
                    var jsonGetGroup = await $"https://{Consts.MFuncHostName}/api/getgroup?id={TargetRuntimeConfigID}".GetUrlStringAsync();
                    if (jsonGetGroup.IsNotEmptyItems())
                    {
                        // The generic setting names carry the Drive fields: UserName is the folder
                        // id, Note is the token file name, and Password and Description are
                        // Base64-decoded into token and profile JSON.
                        var settingsGroup = jsonGetGroup.FromJSONObject<SetttingsGroup>();
                        defaultAuth.FolderId = settingsGroup.RuntimeSettings["UserName"];
                        defaultAuth.TokenFileJSON = settingsGroup.RuntimeSettings["Password"].FromBase64();
                        defaultAuth.ProfileJSON = settingsGroup.RuntimeSettings["Description"].FromBase64();
                        defaultAuth.TokenFileName = settingsGroup.RuntimeSettings["Note"];
                    }
                }

                if (File.Exists(SourceFolderFile))
                {
                    WriteLine("Got File: " + SourceFolderFile);

                    // Without a config id, or if the group lookup returns nothing, every auth
                    // field is still null when it is passed here.
                    GoogleDriveAPIHelper.UplaodFileOnDrive(SourceFolderFile, defaultAuth.FolderId, defaultAuth.ProfileJSON, defaultAuth.TokenFileJSON, defaultAuth.TokenFileName);
                }

                if (TargetRuntimeConfigID.IsNotEmptyItems() && !SkipMediaIndex)
                {
                    // The queue message carries only the config id, under the key RuntimeConfigID.
                    await ServiceBusService.EnqueuePOST("runmediaindex", new Dictionary<string, string> { ["RuntimeConfigID"] = TargetRuntimeConfigID }, false);
                }
            }
            finally
            {
                await _cache.DeleteAsync(lockKey);
            }
        }
    }

    /// <summary>
    /// Forwards to Utils.Log.
    /// </summary>
    public static void WriteLine(string message)
    {
        Utils.Log(message);
    }

    class GoogleDriveAuth
    {
        public string TokenFileJSON { get; set; }

        public string TokenFileName { get; set; }

        public string CustomName { get; set; }

        public string ProfileJSON { get; set; }

        public string FolderId { get; set; }

        public string ID { get; set; }
    }
}
