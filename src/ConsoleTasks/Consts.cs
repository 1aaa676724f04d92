/*
 * Host names, fixed ids and the lookup SQL connection string that the tasks build their calls and
 * database work from.
 */
namespace consoletasks
{
    /// <summary>
    /// Host names and ids the tasks share.
    /// </summary>
    static class Consts
    {
        public const string MFuncHostName = "mfunc.mediahub.example";
        public const string SPIMDbHostName = "spimdb.mediahub.example";
        public const string SupportEmailUserId = "5e1f0b7a-3c2d-4e8f-9a61-2b7c4d9e0f13";
        public const string PartnerBackupMoviesRuntimeConfigId = "3f9a2c1e-7b4d-4e6a-8c5f-1d2e3a4b5c6d";
        public const string PartnerBackupMoviesGoogleRuntimeConfigId = "8d7c6b5a-4e3f-4a2b-9c1d-0e9f8a7b6c5d";
        /// <summary>
        /// Read once, when the class is first used: the LookupConnectionString setting wins when
        /// GetEnvInCaseInsensitive returns one, else this built-in string is used.
        /// </summary>
        public static readonly string LookupConnectionString = "LookupConnectionString".GetEnvInCaseInsensitive()
            ?? "Server=sql.mediahub.example;Database=Lookup;Integrated Security=true;TrustServerCertificate=true";
    }
}
