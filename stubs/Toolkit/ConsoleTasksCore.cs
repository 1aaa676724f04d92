// Stand-in for the maker's drive helpers (dalnefen.ScorpioPlayer.Core.ConsoleTasks and MoviesFinder's
// GraphLib): a small working replacement with only the members the program calls. It signs in at the
// Microsoft token endpoint and uploads through the Graph drive API.
using System.SystemExtension;
using KoenZomers.OneDrive.Api;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;

namespace dalnefen.ScorpioPlayer.Core.ConsoleTasks
{
    public class ODriveAccount
    {
        public string ClientId { get; set; }
        public string Password { get; set; }
        public string RToken { get; set; }
    }

    /// <summary>Drive accounts to work on, as JSON: {"Accounts":[{"ClientId":..,"ClientSecret":..,"RToken":..}]}.</summary>
    public class O20SyncStruct
    {
        public List<O20Account> Accounts { get; set; } = new();
    }

    public class O20Account
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RToken { get; set; }
    }

    public class DriveAccountService
    {
        public List<OneDriveGraphApi> AllDrives { get; } = new();

        /// <summary>Signs in every account; with skipFailed an account that fails is logged and left out.</summary>
        public async Task InitAllAsync(O20SyncStruct sync, bool skipFailed)
        {
            foreach (var account in sync.Accounts)
            {
                try
                {
                    var drive = new OneDriveGraphApi(account.ClientId, account.ClientSecret);
                    await drive.AuthenticateUsingRefreshToken(account.RToken);
                    AllDrives.Add(drive);
                }
                catch (Exception e) when (skipFailed)
                {
                    Console.WriteLine($"{account.ClientId}: {e.Message}");
                }
            }
        }

        public Task<OneDriveItem> UploadFileAsync(string filePath, OneDriveGraphApi drive, string folder) => drive.UploadFile(filePath, folder);
    }
}

namespace MoviesFinder
{
    public static class GraphLib
    {
        /// <summary>A Graph client signed in with the app's id and secret and the account's refresh token.</summary>
        public static GraphServiceClient GetGraphServiceClient(string clientId, string clientSecret, string refreshToken)
        {
            var drive = new OneDriveGraphApi(clientId, clientSecret);
            var token = drive.AuthenticateUsingRefreshToken(refreshToken).GetAwaiter().GetResult();
            var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            http.DefaultRequestHeaders.Authorization = new("Bearer", token.AccessToken);
            return new GraphServiceClient(http);
        }

        /// <summary>Puts the file into the target folder (its name kept, or fileName when given).</summary>
        public static async Task UploadFileAsync(GraphServiceClient client, string filePath, string? fileName, string targetFolder)
        {
            var target = string.Join("/", (targetFolder.Trim('/') + "/" + (fileName ?? Path.GetFileName(filePath))).Split('/').Select(Uri.EscapeDataString));
            await using var file = File.OpenRead(filePath);
            using var response = await client.Http.PutAsync($"https://graph.microsoft.com/v1.0/me/drive/root:/{target}:/content", new StreamContent(file));
            response.EnsureSuccessStatusCode();
            Console.WriteLine($"Uploaded: {targetFolder}/{fileName ?? Path.GetFileName(filePath)}");
        }

        /// <summary>Puts the folder, with its tree, under the target folder.</summary>
        public static async Task UploadFolderAsync(GraphServiceClient client, string folderPath, string targetFolder)
        {
            var root = new DirectoryInfo(folderPath);
            foreach (var file in root.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(root.FullName, file.DirectoryName!).Replace('\\', '/');
                var folder = $"{targetFolder}/{root.Name}" + (relative == "." ? "" : "/" + relative);
                await UploadFileAsync(client, file.FullName, null, folder);
            }
        }
    }
}
