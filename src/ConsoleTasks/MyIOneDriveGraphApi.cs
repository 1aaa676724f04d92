/*
 * Wraps a OneDriveGraphApi client behind the IOneDriveGraphApi interface. InitAsync builds the
 * client, signs it in with a refresh token, and copies the access token string into AccessToken.
 * CurrentGraphApiBaseUrl reads through to that client, so it needs InitAsync to have run first.
 */
namespace consoletasks
{
    using System;
    using System.Threading.Tasks;

    using KoenZomers.OneDrive.Api;

    using System.Collections.Concurrent;


    using dalnefen.Toolkit14;

    public class MyIOneDriveGraphApi : ONEDRIVEFolderFileAccesssor.IOneDriveGraphApi
    {
        private OneDriveGraphApi sourceDrive;

        public string CurrentGraphApiBaseUrl => sourceDrive.CurrentGraphApiBaseUrl;

        public string AccessToken { get; set; }

        public async Task<ONEDRIVEFolderFileAccesssor.IOneDriveGraphApi> InitAsync(string clientId, string clientKey, string rToken)
        {
            sourceDrive = new OneDriveGraphApi(clientId, clientKey)
            {
                AuthenticationRedirectUrl = "http://localhost:3000"
            };
            await sourceDrive.AuthenticateUsingRefreshToken(rToken);
            // The token is copied once at sign-in, so this property does not follow any later
            // change to the client's token.
            AccessToken = sourceDrive.AccessToken.AccessToken;
            return this;
        }
    }
}
