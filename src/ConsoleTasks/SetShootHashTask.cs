/*
 * Computes a shooter hash for the file at DownloadLink and stores it for MediaVaultKey through the
 * sp_Utils stored procedure, using a connection string passed in base64 as the parameter. When the
 * link is missing or not http, it instead saves MediaVaultKey under an "empty link" index key, and
 * a later run that computes a hash deletes that key again.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace consoletasks
{
    public class SetShootHashTask : ITask
    {
        public string? MediaVaultKey { get; set; }
        public string? DownloadLink { get; set; }
        public string? FileName { get; set; }
        public async Task RunAsync(string? parameter)
        {
            // Both branches share this key, and it is the same on every run for a given
            // MediaVaultKey.
            var cdnLinkEmptyKey = $"IXREVIK_MediaVaultCDNLinkEmpty_{MediaVaultKey.GetStringStableHashCode()}";
            if (DownloadLink.IsNotEmptyItems() && DownloadLink.ToLower().StartsWith("http"))
            {
                Utils.Log("========Got Link ======== " + DownloadLink);
                using (new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(30)))
                {
                    using var http = new HttpClient() { Timeout = System.TimeSpan.FromSeconds(30) };
                    using var stream = await http.GetSeekableStreamAsync(DownloadLink);
                    // The stored value is the stable hash code of the shooter hash string, in text
                    // form, not the shooter hash itself.
                    var shooterHash = dalnefen.ScorpioPlayer.Core.Extension.GetShooterHashString(stream).GetStringStableHashCode().ToString();
                    if (shooterHash.IsNotEmptyItems())
                    {
                        if ((await Utils.GetIndexAsync(cdnLinkEmptyKey)).IsNotEmptyItems())
                        {
                            await Utils.DeleteIndexAsync(cdnLinkEmptyKey);
                        }

                        // The parameter must decode from base64 to a SQL Server connection string.
                        using var conn = new System.Data.SqlClient.SqlConnection(parameter.FromBase64());
                        // Logs only when Execute returns -1; any other result skips the log.
                        if (Dapper.SqlMapper.Execute(conn, "[sp_Utils]", param: new { C = "shooterhashset", A = MediaVaultKey, B = shooterHash }, commandType: System.Data.CommandType.StoredProcedure) == -1)
                        {
                            Utils.Log("Shooter Hash For: " + FileName + " ==> " + shooterHash);
                        }
                    }
                }
            }
            else { 
                // Saves only when the key is absent, so repeat runs leave the existing entry
                // alone.
                if ((await Utils.GetIndexAsync(cdnLinkEmptyKey)).IsEmptyItems())
                {
                    await Utils.SaveIndexAsync(cdnLinkEmptyKey, MediaVaultKey);
                }
                Utils.Log("========MediaVault CDN Link Empty========");
            }
        }
    }



}
