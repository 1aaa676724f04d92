/*
 * Scrapes the movie listing pages of each configured site, reads a title and year from every movie
 * card, and attaches an IMDb id to each, first through FindMovie against the database and then
 * through IMDbMather. The ids are saved as a comma-joined index per site, and an event is queued
 * only when the hash of that list changes. A cache key serves as a run lock: it is set for three
 * hours at the start and deleted in the finally block, so a second run that starts meanwhile
 * returns at once.
 */
using AngleSharp;
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit14;
using Microsoft.Data.SqlClient;
using System.SystemExtension;

namespace consoletasks
{
    internal class PlaylistYTSTask : PlaylistBaseTask, ITask
    {
        private IGlobalCache _cache = new GCPGlobalCache();

        public async Task RunAsync(string parameter)
        {
            // Under a debugger a random suffix makes the run key unique, so a debug session
            // neither waits for nor blocks a scheduled run.
            string debugKey = string.Empty;
            if (System.Diagnostics.Debugger.IsAttached)
            {
                debugKey = Guid.NewGuid().ToString();
            }
            string runKey = "ConsoleTasks_PlaylistYTSTask" + debugKey;
            // A non-null value means another run holds the lock, or one crashed within the last
            // three hours before its finally ran.
            if (await this._cache.GetStringAsync(runKey) != null)
            {
                return;
            }
            try
            {
                await this._cache.SetStringAsync(runKey, runKey, TimeSpan.FromHours(3));

                // The parameter is passed through FromBase64 to get the connection string used by
                // both InitDBNamesAsync and the SqlConnection.
                string connectionString = parameter.FromBase64();

                await InitDBNamesAsync(connectionString);

                SqlConnection db = new SqlConnection(connectionString);
                YTSEntity[] sites =
                [
                    new YTSEntity() { Name= "YTS.mx", Uri = "https://yts.lu/browse-movies/0/all/all/0/featured/0/all", Pages = [1,2] },
                ];
                foreach (var item in sites)
                {
                    // A site marked Deleted has its saved index removed and is not scraped.
                    if (item.Deleted)
                    {
                        await Utils.DeleteIndexAsync($"SMF_MoviesPlaylist_{item.Name}");
                        continue;
                    }
                    var config = Configuration.Default.WithDefaultLoader();
                    List<WikiMovieEntity> entities = new List<WikiMovieEntity>();
                    foreach (var p in item.Pages)
                    {
                        var address = item.Uri;
                        // Page 1 uses the base URI and only page 2 gets the page query; any other
                        // number would fetch the base URI again.
                        if (p == 2)
                            address = $"{item.Uri}?page={p}";
                        var document = await AngleSharp.BrowsingContext.New(config).OpenAsync(address);

                        var cells = document.QuerySelectorAll(".browse-movie-wrap");

                        var items = cells.Select(c =>
                        {
                            try
                            {
                                string title = c.QuerySelector(".browse-movie-title").TextContent?.Trim();
                                string? year = c.QuerySelector(".browse-movie-year").TextContent?.Trim();
                                // Strips a bracketed prefix plus the one character after it, e.g.
                                // "[AB] Heat": bracket is 3, so Substring(5, 4) gives "Heat".
                                if (title.Contains(']') && title.StartsWith('['))
                                {
                                    var bracket = title.IndexOf(']');
                                    title = title.Substring(bracket + 2, title.Length - bracket - 2);
                                }
                                return new WikiMovieEntity()
                                {
                                    Title = title,
                                    Year = ParseYear(year)
                                };
                            }
                            catch (Exception)
                            {
                                // A missing title or year element, or a year ParseYear rejects,
                                // drops only this card instead of failing the page.
                                return null;
                            }
                        })
                        .Where(c => c != null)
                        .Select(c =>
                        {
                            Utils.Log(c!.ToString());
                            return c!;
                        }).ToArray();

                        foreach (var movie in items)
                        {
                            // Only movies from 1970 on with a title are looked up; others are
                            // still kept in entities without an id.
                            if (movie.Year >= 1970 && !movie.Title.IsEmptyItems())
                            {
                                var imdbid = FindMovie(db, movie);
                                if (imdbid is not null)
                                {
                                    if (imdbid.IsNotEmptyItems())
                                    {
                                        movie.IMDbID = imdbid;
                                        Console.WriteLine(movie);
                                    }
                                }

                                // Runs when the database lookup gave null or an empty id; the
                                // IMDbMather match is accepted only if its year equals the scraped
                                // year.
                                if (movie.IMDbID.IsNotEmptyItems() == false)
                                {
                                    var imdb = await IMDbMather.GetMovieBasicAsync(movie.ToString());
                                    if (imdb is not null && imdb.Year == movie.Year)
                                    {
                                        movie.IMDbID = imdb.IMDbId;
                                        Console.WriteLine(movie);
                                    }
                                }
                            }


                        }
                        // Unmatched movies are added too; the filter below keeps only those with
                        // an id.
                        entities.AddRange(items);
                    }
                    var ids = entities.Where(c => c.IMDbID.IsNotEmptyItems())
                        .Select(c => c.IMDbID).ToArray();

                    // Not awaited, so a slow or failing availability call never delays or breaks
                    // the task; the source is built from "YTS.mx" as "PlaylistWikiTaskYTSmx".
                    _ = Extension.TestUrlAsync($"https://aval.player.example/api/TrackAvailability?source={("PlaylistWikiTask" + item.Name.Replace(" ", "").Replace("-", "").Replace(".", ""))}&status={ids.IsNotEmptyItems()}&password=YOUR_PASSWORD");

                    if (ids.Any())
                    {
                        await Utils.SaveIndexAsync($"SMF_MoviesPlaylist_{item.Name}", string.Join(",", ids));

                        // The hash covers the joined string, so the same ids in a different order
                        // count as a change.
                        var hashCode = string.Join(",", ids).GetStringStableHashCode().ToString();
                        var key = $"HashOfCodeMoviesPlaylist_{item.Name}";
                        if (await _cache.GetStringAsync(key) != hashCode)
                        {
                            // The stored hash lasts one day, so after it expires the event is
                            // queued again even when the list is unchanged.
                            await _cache.SetStringAsync(key, hashCode, TimeSpan.FromDays(1));

                            var payload = new UserProfileItem()
                            {
                                Payload = new t<string, string>("YTS_Changed", "PlaylistHomePageTask").ToJSONString()
                            }.ToJSONString();

                            await Utils.Enqueue("events", payload);
                        }

                    }
                }
            }
            finally
            {
                // Releases the run lock even when scraping or saving throws.
                await this._cache.DeleteAsync(runKey);
            }

        }
        /// <summary>
        /// Tries a plain integer first, then a full date whose year is taken; anything else throws,
        /// which the card parser turns into a skipped card.
        /// </summary>
        internal static int ParseYear(string year)
        {
            if (int.TryParse(year, out var y))
            {
                return y;
            }

            if (DateTime.TryParse(year, out var d))
            {
                return d.Year;
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Name is used in the index and cache keys; Pages lists which listing pages to fetch.
        /// </summary>
        private class YTSEntity
        {
            public string Name { get; set; }
            public string Uri { get; set; }

            public int[] Pages { get; set; }
            public bool Deleted { get; set; }
        }
    }
}
