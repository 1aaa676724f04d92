/*
 * Looks up a fixed IMDb id, searches Sonarr by its title and id, and when a match is found adds it
 * to the watchlist under the first quality profile; otherwise it logs the title and year.
 */
using dalnefen.Toolkit14.Sonarr;

namespace consoletasks
{
    internal class SonarrTask : ITask
    {
        public async Task RunAsync(string parameter)
        {
            var service = new SonarrService();
            var profiles = await service.GetAllProfileAsync();

            string imdbId = "tt0411008";

            var movieBasic = await Utils.GetBasic(imdbId);

            var search = await service.SearchAsync(movieBasic!.Title, imdbId);
            if (search is not null)
            {
                Utils.Log($"sonarr SearchAsync: {movieBasic!.Title} - {imdbId}");
                // If Sonarr returns no profiles, FirstOrDefault gives null and reading Id throws.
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
