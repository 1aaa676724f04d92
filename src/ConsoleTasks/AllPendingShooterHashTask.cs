namespace consoletasks
{
    /// <summary>
    /// Hashes every file of the pending list: the trailer and level-30 list when IsTrailerOrLevel30,
    /// the list of all pending files otherwise.
    /// </summary>
    public class AllPendingShooterHashTask : ITask
    {
        public bool IsTrailerOrLevel30 { get; set; }

        public async Task RunAsync(string parameter)
        {
            var list = IsTrailerOrLevel30 ? "ixrevik_utils_shooterhashpending_trailerlevel30" : "ixrevik_utils_shooterhashpending_all";
            var remoteIndex = await $"http://gcp.media.example/dl/files/tsv/{list}/0.json".GetUrlStringAsync();
            var items = remoteIndex.FromJSONObject<EnsureMediaProfileTask.Model[]>() ?? [];
            Utils.Log("Items: " + items.Length);
            foreach (var item in items)
            {
                var link = await Utils.GetCDNLinkAsync(item.FileName);
                await new SetShootHashTask { MediaVaultKey = item.Id, DownloadLink = link, FileName = item.FileName }.RunAsync(parameter);
            }
        }
    }
}
