using dalnefen.Toolkit14.Sonarr;

namespace consoletasks
{
    internal class SonarrTask : ITask
    {
        public async Task RunAsync(string parameter)
        {
            var service = new SonarrService();
            var profiles = await service.GetAllProfileAsync();

            string item = "tt0411008";

            var movieBasic = await Utils.GetBasic(item);

            var search = await service.SearchAsync(movieBasic!.Title, item);
            if (search is not null)
            {
                Utils.Log($"sonarr SearchAsync: {movieBasic!.Title} - {item}");
                search.profileId = profiles.FirstOrDefault()!.Id;
                await service.AddToWatchlistAsync(search!);
            }
            else
            {
                Utils.Log($"No result: {movieBasic!.Title} - {movieBasic!.Year}");
            }
        }
    }
}
