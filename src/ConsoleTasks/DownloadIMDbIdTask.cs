/*
 * Reads an IMDbId from the base64-encoded JSON parameter, logs it and passes it to DownloadTask as
 * the single title to download.
 */
namespace consoletasks
{
    class DownloadIMDbIdTask : ITask
    {
        public async Task RunAsync(string parameter)
        {
            var param = parameter.FromBase64().FromJSONObject<s<string>>(new s<string>(""));
            Console.WriteLine($"DownloadIMDbIdTask: {param.IMDbId}");
            await new DownloadTask() { IMDbId = param.IMDbId }.RunAsync(parameter);
        }
    }
}
