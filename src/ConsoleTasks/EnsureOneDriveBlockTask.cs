/*
 * Checks each configured OneDrive account by comparing a known demo video stored on that drive
 * with a reference copy. The task downloads the demo file, writes it to a temp folder, and takes
 * its shooter hash, reduced to a stable hash code, as the reference. The accounts come from the
 * Base64 JSON parameter and are set up through DriveAccountService. A drive without the file gets
 * it uploaded to its root and is checked on a later run. Otherwise the drive copy is downloaded
 * and hashed: a match clears that client's "bad" cache marker, and a mismatch sets it for one
 * hour. A three-hour lock entry keeps overlapping runs out and is removed in finally.
 */
using Humanizer;
using KoenZomers.OneDrive.Api;
using dalnefen.ScorpioPlayer.Core.ConsoleTasks;
using dalnefen.Toolkit14;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Net.Http;

namespace consoletasks;

internal class EnsureOneDriveBlockTask : ITask
{
    IGlobalCache _cache = new GCPGlobalCache();
    string _demoFile = "Big_Buck_Bunny_360_10s_10MB.mp4";
    public string SourceFolder { get; set; }

    public async Task RunAsync(string parameter)
    {
        var debugKey = string.Empty;
        if (Debugger.IsAttached)
        {
            debugKey = Guid.NewGuid().ToString();
        }
        var lockKey = "ConsoleTasks_EnsureOneDriveBlockTask" + debugKey;
        
        if (await _cache.GetStringAsync(lockKey) == null)
        {
            try
            {
                await _cache.SetStringAsync(lockKey, lockKey, TimeSpan.FromHours(3));
                // The temp Media folder is created if missing, because WriteAllBytes fails when
                // the directory does not exist.
                var tempDir = Path.Combine(Path.GetTempPath(), "Media");

                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }
                using var http = new HttpClient();
                var demoFile = await http.GetByteArrayAsync("https://fs.media.example/dl/files/" + _demoFile);
                var mediaFile = Path.Combine(tempDir, _demoFile);

                // The local copy is needed as the upload source for drives that do not have the
                // file yet.
                File.WriteAllBytes(mediaFile, demoFile);
                // The parameter must be Base64 text of JSON that deserializes to O20SyncStruct.
                var accountsJson = parameter.FromBase64();
                Utils.CustomRealTimeMessageEnabled = true;
                var driveAccountService = new DriveAccountService();
                var oneDriveAuth = accountsJson.FromJSONObject<O20SyncStruct>();
                await driveAccountService.InitAllAsync(oneDriveAuth, true);
                // The reference hash is computed from the in-memory bytes, so it matches the file
                // written above without reading it back from disk.
                var shooterHash = dalnefen.ScorpioPlayer.Core.Extension.GetShooterHashString(new MemoryStream(demoFile), null, true).GetStringStableHashCode().ToString();
                foreach (OneDriveGraphApi oneDriveRestApi in driveAccountService.AllDrives)
                {
                    var item = await oneDriveRestApi.GetItem(_demoFile);
                    if (item == null)
                    {
                        // After an upload nothing is compared, so that drive's marker is left as
                        // it was until the next run.
                        await driveAccountService.UploadFileAsync(mediaFile, oneDriveRestApi, "/");
                    }
                    else
                    {
                        Utils.Log("Checking ShooterHash ClientId: " + oneDriveRestApi.ClientId);
                        // The direct download URL is read from the item's raw Graph JSON, using
                        // the "@microsoft.graph.downloadUrl" annotation.
                        var downloadUrl = JObject.Parse(item.OriginalJson)["@microsoft.graph.downloadUrl"].ToString();
                        var cacheKey = "OneDriveBlockClientIdBad_" + oneDriveRestApi.ClientId;
                        // The stream is disposed when this else block ends, once per drive.
                        using var driveFile = await http.GetSeekableStreamAsync(downloadUrl);
                        var currentShooterHash = dalnefen.ScorpioPlayer.Core.Extension.GetShooterHashString(driveFile, null, true).GetStringStableHashCode().ToString();
                        if (currentShooterHash == shooterHash)
                        {
                            Utils.Log("Checking ShooterHash ClientId Good");
                            // The marker is removed only if one exists, so a drive that matches
                            // leaves the cache untouched.
                            if ((await _cache.GetStringAsync(cacheKey)).IsNotEmptyItems())
                            {
                                await _cache.DeleteAsync(cacheKey);
                            }
                        }
                        else
                        {
                            Utils.Log("Checking ShooterHash ClientId Went bad");
                            // The one-hour expiry clears the bad mark on its own if no later run
                            // sets it again.
                            await _cache.SetStringAsync(cacheKey, cacheKey, TimeSpan.FromHours(1));
                        }
                    }
                }
            }
            finally
            {
                await _cache.DeleteAsync(lockKey);
                
            }
        }
    }

    class OneDriveAuth
    {
        public string RToken { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string Id { get; set; }
    }
}
