/*
 * Logs into an IMDb account using the first and last space-separated words of the base64-decoded
 * parameter. It then adds ids from the movie playlist index to the account's watchlist, with
 * progress reported against 50. An id is added only if its rating is at least 5 or missing and it
 * is not already in the watchlist. The whole run happens only when an account email is found.
 * While it runs, a cache key derived from that email holds "0" for up to 30 minutes, and the
 * finally block removes the key when the run ends.
 */
using dalnefen.ScorpioPlayer.Core.IMDb;
using dalnefen.ScorpioPlayer.Core.OneDrive;
using dalnefen.Toolkit14;
using Humanizer;

namespace consoletasks
{
    [Obsolete]
    class PlaylistToWatchlistTask : ITask
    {
        private IGlobalCache _cache = new GCPGlobalCache();
        public async Task RunAsync(string parameter)
        {
            string cacheKey = null;
            var param = parameter.FromBase64();
            // With no email, nothing runs; the try/finally sits inside this branch, so DeleteAsync
            // never receives a null key.
            var email = await SPScraperService.SPIMDbService.TryGetPlayTorrioIMDbAccountAsync();

            int index = 0;
                
            if (email != null)
            {
                cacheKey = $"StatsPlaylistToWatchlistTask_{email.ToBase64()}";

                try
                {
                    await _cache.SetStringAsync(cacheKey,"0", TimeSpan.FromMinutes(30));

                    var spimdb = new SPIMDbService();
                    // The first word is used as the user and the last as the password. A one-word
                    // parameter therefore supplies the same word for both.
                    var session = await spimdb.LogInAsync(param.Split(" ").First(), param.Split(" ").Last());

                    if (session != null)
                    {
                        var playlists = await Utils.GetIndexAsync("SMF_MoviesPlaylist");
                        var homePage = await spimdb.GetHomePageAsync(session!, 0, true, 1);
                        foreach (var playlist in playlists)
                        {
                            var val = playlist?.Value;
                            if (val != null)
                            {
                                var arr = val.Split(',');
                                foreach (var imdbId in arr)
                                {
                                    var rating = await IMDbService.TryGetTitleRatingByIdAsync(imdbId);
                                    // The watchlist comes from the home page fetched once before
                                    // the loops. Ids added during this run do not appear in it.
                                    var watchlist = homePage.List.FirstOrDefault(c => c.Id == "MyWatchlist")?.Value;
                                        
                                    // A null rating lifts the comparison to false, so unrated
                                    // titles pass this check. A missing watchlist skips every id.
                                    if (rating?.AverageRating < 5 || watchlist == null || watchlist.Contains(imdbId))
                                          continue;
                                        
                                    // The comparison uses index before it is incremented. Ids 1 to
                                    // 51 are added, and the 52nd eligible id breaks. The break
                                    // exits only the inner loop, so each later playlist breaks at
                                    // its first eligible id.
                                    if (index++ > 50)
                                          break;
                                           
                                    Utils.Progress(index / 50d);

                                    await spimdb.AddWatchlistAsync(session!, 0, imdbId!);
                                            
                                }
                                       
                            }
                                   
                        }

                    }
                }
                finally
                {
                    await _cache.DeleteAsync(cacheKey);
                }
            }
        }   
    }
}
