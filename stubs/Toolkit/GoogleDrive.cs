// Stand-in for the maker's Google Drive helper (dalnefen.Toolkit14.GoogleDriveAPIHelper): signs in with
// Google.Apis.Auth from the stored token file and uploads through Google Drive's v3 upload endpoint
// (Google.Apis.Drive.v3 can't be had here). Only the member the program calls.
using System.Text;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Newtonsoft.Json;

namespace dalnefen.Toolkit14;

public static class GoogleDriveAPIHelper
{
    /// <summary>
    /// Uploads the file into the Drive folder. profileJSON is the OAuth client (client secrets JSON),
    /// tokenFileJSON the stored token of the user named tokenFileName.
    /// </summary>
    public static void UplaodFileOnDrive(string filePath, string folderId, string profileJSON, string tokenFileJSON, string tokenFileName)
    {
        var secrets = GoogleClientSecrets.FromStream(new MemoryStream(Encoding.UTF8.GetBytes(profileJSON))).Secrets;
        var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
        {
            ClientSecrets = secrets,
            Scopes = ["https://www.googleapis.com/auth/drive"],
        });
        var credential = new UserCredential(flow, tokenFileName, JsonConvert.DeserializeObject<TokenResponse>(tokenFileJSON));
        var accessToken = credential.GetAccessTokenForRequestAsync().GetAwaiter().GetResult();

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", accessToken);
        using var file = File.OpenRead(filePath);
        var metadata = new { name = Path.GetFileName(filePath), parents = new[] { folderId } };
        using var content = new MultipartContent("related")
        {
            new StringContent(JsonConvert.SerializeObject(metadata), Encoding.UTF8, "application/json"),
            new StreamContent(file),
        };
        using var response = http.PostAsync("https://www.googleapis.com/upload/drive/v3/files?uploadType=multipart", content).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        Console.WriteLine($"Uploaded to Google Drive: {folderId}/{metadata.name}");
    }
}
