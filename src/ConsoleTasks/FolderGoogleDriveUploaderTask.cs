using dalnefen.Toolkit14;
using System;
using System.Threading.Tasks;

namespace consoletasks;

/// <summary>
/// Uploads one local file to Google Drive with credentials from a runtime settings group, then
/// queues a media index run for that group.
/// </summary>
internal class FolderGoogleDriveUploaderTask : ITask
{
    IGlobalCache _cache = new GCPGlobalCache();

    public string SourceFolderFile { get; set; } 
    public string TargetRuntimeConfigID { get; set; }
    public bool SkipMediaIndex { get; set; }

    public async Task RunAsync(string parameter)
    {
        var debugKey = string.Empty;
        // A fresh GUID is always appended, so the key is never already set and the lock never
        // stops a second instance.
        debugKey = Guid.NewGuid().ToString();
        var lockKey = "ConsoleTasks_FolderGoogleDriveUploaderTask" + debugKey;
        if (await _cache.GetStringAsync(lockKey) == null)
        {
            try
            {
                GoogleDriveAuth defaultAut = new GoogleDriveAuth();

                if (TargetRuntimeConfigID.IsNotEmptyItems())
                {
                    var jsonGetGroup = await $"https://{Consts.MFuncHostName}/api/getgroup?id={TargetRuntimeConfigID}".GetUrlStringAsync();
                    if (jsonGetGroup.IsNotEmptyItems())
                    {
                        var setttingsGroup = jsonGetGroup.FromJSONObject<SetttingsGroup>();
                        // The settings group keeps Drive credentials in general-purpose fields:
                        // UserName holds the folder ID, Password and Description hold Base64 JSON,
                        // and Note holds the token file name.
                        defaultAut.FolderId = setttingsGroup.RuntimeSettings["UserName"];
                        defaultAut.TokenFileJSON = setttingsGroup.RuntimeSettings["Password"].FromBase64();
                        defaultAut.ProfileJSON = setttingsGroup.RuntimeSettings["Description"].FromBase64();
                        defaultAut.TokenFileName = setttingsGroup.RuntimeSettings["Note"];
                    }
                }

                string sourceFolderFile = SourceFolderFile;
                // A missing source file is skipped without error, yet the index run is still
                // queued below.
                if (File.Exists(sourceFolderFile))
                {
                    WriteLine("Got File: " + sourceFolderFile);
                    GoogleDriveAuth googleDriveAuth = null;

                    googleDriveAuth = defaultAut;

                    // Without a TargetRuntimeConfigID every credential field stays null.
                    GoogleDriveAPIHelper.UplaodFileOnDrive(sourceFolderFile, googleDriveAuth.FolderId, googleDriveAuth.ProfileJSON, googleDriveAuth.TokenFileJSON, googleDriveAuth.TokenFileName);
                }

                // Indexing needs a target group ID and can be turned off with SkipMediaIndex.
                if (TargetRuntimeConfigID.IsNotEmptyItems() && !SkipMediaIndex)
                {
                    await ServiceBusService.EnqueuePOST("runmediaindex", new Dictionary<string, string> { ["RuntimeConfigID"] = TargetRuntimeConfigID }, false);
                }
            }
            finally
            {
                await _cache.DeleteAsync(lockKey);
            }
        }
    }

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
