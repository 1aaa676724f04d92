/*
 * Scrapes tables from a fixed set of wiki list pages, matches each row's title and year to an IMDb
 * id, and saves the ids of each page as a comma-joined playlist index. RunAsync holds a cache key
 * for the length of a run so overlapping runs skip work, and outside the debugger first runs three
 * other playlist tasks in sequence. For each entry, rows from the selected tables become
 * WikiMovieEntity values; each is looked up in the database through FindMovie, then through
 * IMDbMather if no id was found. The collected ids are sorted, then written only when their hash
 * differs from the stored index.
 */
using dalnefen.ScorpioPlayer.Core;
using dalnefen.ScorpioPlayer.Core.IMDb;
using dalnefen.Toolkit14;
using Dapper;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Web;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Io;
using static System.Net.WebRequestMethods;
using Microsoft.AspNetCore.SignalR.Client;
using System.Net.Http.Json;
namespace consoletasks
{
    class PlaylistWikiTask : PlaylistBaseTask, ITask
    {
        /// <summary>
        /// Shared run marker store; the same key is set, checked and deleted within RunAsync.
        /// </summary>
        IGlobalCache _cache = new GCPGlobalCache();
        public async Task RunAsync(string parameter)
        {
            // An empty suffix makes every normal run share one lock key, while a debugging session
            // gets a fresh GUID so it never waits on or blocks a scheduled run.
            var debugKey = string.Empty;
            if (Debugger.IsAttached)
            {
                debugKey = Guid.NewGuid().ToString();
            }
            var runKey = "ConsoleTasks_" + nameof(PlaylistWikiTask) + debugKey;
            // A present key means another run started within the last three hours and has not
            // reached its finally block, so this call does nothing at all.
            if (await _cache.GetStringAsync(runKey) == null)
            {
                try
                {
                    // The three-hour expiry frees the key even if the process dies before the
                    // finally block deletes it.
                    await _cache.SetStringAsync(runKey, runKey, TimeSpan.FromHours(3));
                    // Under a debugger only the wiki scrape runs, skipping the three other tasks,
                    // which otherwise finish one after another before it.
                    if (!Debugger.IsAttached)
                    {
                        await new PlaylistIMDbTask().RunAsync(parameter);
                        await new PlaylistSpotlightTask().RunAsync(parameter);
                        await new PlaylistYTSTask().RunAsync(parameter);
                    }
                    // The parameter is a Base64-encoded connection string; InitDBNamesAsync must
                    // run on it before FindMovie queries the database.
                    var connectionString = parameter.FromBase64();
                    await InitDBNamesAsync(connectionString);
                    var db = new SqlConnection(connectionString);
                    // YearIndex, TitleIndex and SortIndex are cell positions within a row, and
                    // TableIndex picks which .wikitable elements on the page to read; new int[1]
                    // is just table 0, and Enumerable.Range(0,21) is tables 0 through 20.
                    var list = new WikEntity[]
                    {
                    new WikEntity { Name = "Hulu", Uri = "https://en.wikipedia.org/wiki/List_of_Hulu_original_programming", YearIndex = 2, TableIndex = [0,1,2,3], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring artificial intelligence", Uri = "https://en.wikipedia.org/wiki/List_of_artificial_intelligence_films", YearIndex = 0, TableIndex = [0,1,2,3,4,5,6,7], TitleIndex = 1, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring most frequently f word", Uri = "https://en.wikipedia.org/wiki/List_of_films_that_most_frequently_use_the_word_fuck", YearIndex = 1, TableIndex = new int[1], TitleIndex = 0, SortIndex = 4, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "HBO Max original", Uri = "https://en.wikipedia.org/wiki/List_of_HBO_Max_original_programming", YearIndex = 2, TableIndex = [0,1,2,3,4], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "HBO original", Uri = "https://en.wikipedia.org/wiki/List_of_HBO_original_programming", YearIndex = 2, TableIndex = Enumerable.Range(0,21).ToArray(), TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Apple TV+ original", Uri = "https://en.wikipedia.org/wiki/List_of_Apple_TV%2B_original_films", YearIndex = 2, TableIndex = [0,1,2,3], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Apple TV+ original", Uri = "https://en.wikipedia.org/wiki/List_of_Apple_TV%2B_original_programming", YearIndex = 2, TableIndex = [0,1,2,3,4], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = true },
                    new WikEntity { Name = "Featuring powered exoskeletons", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_powered_exoskeletons", YearIndex = 1, TableIndex = new int[1], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring surveillance", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_surveillance", YearIndex = 1, TableIndex = new int[1], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring giant monsters", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_giant_monsters", YearIndex = 1, TableIndex = new int[1], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring Jesus", Uri = "https://en.wikipedia.org/wiki/List_of_actors_who_have_played_Jesus", YearIndex = 2, TableIndex = new int[1], TitleIndex = 1, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Amazon Prime Video", Uri = "https://en.wikipedia.org/wiki/List_of_Amazon_Prime_Video_original_programming", YearIndex = 2, TableIndex = [0,1,2,3,4], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "anti-war", Uri = "https://en.wikipedia.org/wiki/List_of_anti-war_films", YearIndex = 1, TitleIndex = 0, TableIndex = new int[1], SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring the United States Marine Corps", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_the_United_States_Marine_Corps", YearIndex = 4, TitleIndex = 0, TableIndex = new int[1], SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "White savior narrative", Uri = "https://en.wikipedia.org/wiki/White_savior_narrative_in_film", YearIndex = 1, TitleIndex = 0, TableIndex = new int[1], SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring the United States Navy SEALs", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_the_United_States_Navy_SEALs", YearIndex = 1, TitleIndex = 0, TableIndex = new int[1], SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring space stations", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_space_stations", YearIndex = 1, TitleIndex = 0, TableIndex = new int[1], SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring slavery", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_slavery", YearIndex = 1, TitleIndex = 0, TableIndex = new int[1], SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring miniature people", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_miniature_people", YearIndex = 1, TitleIndex = 0, TableIndex = new int[1], SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring drones", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_drones", YearIndex = 1, TitleIndex = 0, TableIndex = new int[1], SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring home invasions", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_home_invasions", YearIndex = 1, TitleIndex = 0, TableIndex = new int[1], SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring body swap", Uri = "https://en.wikipedia.org/wiki/Body_swap_appearances_in_media", YearIndex = 3, TitleIndex = 0, TableIndex = [2], SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Dystopian films", Uri = "https://en.wikipedia.org/wiki/List_of_dystopian_films", YearIndex = 1, TableIndex = new int[1], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "DC Extended Universe", Uri = "https://en.wikipedia.org/wiki/DC_Extended_Universe", YearIndex = 1, TableIndex = new int[1], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Featuring time loops", Uri = "https://en.wikipedia.org/wiki/List_of_films_featuring_time_loops", YearIndex = 1, TableIndex = new int[1], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Time travel films", Uri = "https://en.wikipedia.org/wiki/List_of_time_travel_works_of_fiction#Time_travel_in_films", YearIndex = 0, TableIndex = [1], TitleIndex = 1, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Zombie films", Uri = "https://en.wikipedia.org/wiki/List_of_zombie_films", YearIndex = 2, TableIndex = new int[1], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    new WikEntity { Name = "Marvel Universe", Uri = "https://en.wikipedia.org/wiki/List_of_Marvel_Cinematic_Universe_films", YearIndex = 1, TableIndex = [0,1], TitleIndex = 0, SortIndex = null, Deleted = false, IsTVSeries = false },
                    };

                    foreach (var item in list)
                    {
                        // A deleted entry removes its stored index under the movies prefix and
                        // fetches nothing.
                        if (item.Deleted)
                        {
                            await Utils.DeleteIndexAsync("SMF_MoviesPlaylist_" + item.Name);
                            continue;
                        }

                        var config = Configuration.Default.WithDefaultLoader();
                        // Collects rows across all chosen tables of one entry; a new list is made
                        // per entry so playlists never mix.
                        var movies = new List<WikiMovieEntity>();
                        var url = item.Uri ?? "";
                        var document = await AngleSharp.BrowsingContext.New(config).OpenAsync(url);
                        // Table positions count only elements with the wikitable class, in
                        // document order.
                        var tables = document.QuerySelectorAll(".wikitable").ToList();
                        foreach (var c in item.TableIndex)
                        {
                            IElement? table = null;
                            // An index past the last table throws here; the exception is
                            // swallowed, table stays null, and that index is skipped.
                            try
                            {
                                table = tables[c];
                            }
                            catch (Exception)
                            {
                            }

                            if (table != null)
                            {
                                // Header rows are also matched; they usually lack a parseable
                                // year, so ParseYear throws and the catch below drops them.
                                var query = table.QuerySelectorAll("tbody tr");
                                var items = query.Select(c =>
                                {
                                    try
                                    {
                                        // Text before the first parenthesis is kept, so "Alien
                                        // (film)" becomes "Alien"; a row too short for TitleIndex
                                        // throws and is dropped.
                                        var title = c.Children[item.TitleIndex].TextContent.Trim();
                                        var titleParenthesis = title.IndexOf("(");
                                        if (titleParenthesis != -1)
                                        {
                                            title = title.Substring(0, titleParenthesis).Trim();
                                        }

                                        if (title.IsEmptyItems())
                                        {
                                            return null;
                                        }
                                        // Trimmed like the title, so "2019 (limited)" yields
                                        // "2019" before ParseYear turns it into 2019.
                                        var year = c.Children[item.YearIndex].TextContent.Trim();
                                        var parenthesis = year.IndexOf("(");
                                        if (parenthesis != -1)
                                        {
                                            year = year.Substring(0, parenthesis).Trim();
                                        }
                                        if (year.IsEmptyItems())
                                        {
                                            return null;
                                        }

                                        // Stays null when the entry has no sort column or AsDouble
                                        // cannot read the cell, so such rows sort after numbered
                                        // ones.
                                        double? sortIndex = null;
                                        if (item.SortIndex != null)
                                        {
                                            var tSortIndex = c.Children[item.SortIndex.Value].TextContent.Trim().AsDouble();
                                            if (tSortIndex != null)
                                            {
                                                sortIndex = tSortIndex.Value;
                                            }
                                        }

                                        return new WikiMovieEntity() { Title = title, Year = ParseYear(year), SortIndex = sortIndex };
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    // Reached only after an exception, so any failing row turns
                                    // into a null that the Where filter removes.
                                    return null;
                                }).Where(c => c != null).Select(c =>
                                {
                                    // Logs every row that survived parsing, before the year filter
                                    // and lookups below.
                                    Utils.Log(c.ToString());
                                    return c;
                                }).ToArray();

                                // With a sort column, rows are ordered by that value, highest
                                // first; LINQ treats null as lowest, so in descending order rows
                                // without a value go last.
                                if (items.Any(c => c.SortIndex != null))
                                {
                                    items = items.OrderByDescending(c => c.SortIndex).ToArray();
                                }

                                foreach (var movie in items)
                                {
                                    // Rows before 1970 stay in items but get no lookup, so they
                                    // keep no id and are left out of the saved list.
                                    if (movie.Year < 1970 || movie.Title.IsEmptyItems())
                                    {
                                        continue;
                                    }

                                    // The database match is tried first; an empty string counts as
                                    // no match, so the online lookup below then runs.
                                    var imdbid = FindMovie(db, movie);
                                    if (imdbid is string tImdbid)
                                    {
                                        if (tImdbid.IsNotEmptyItems())
                                        {
                                            movie.IMDbID = tImdbid;
                                            Console.WriteLine(movie);
                                        }
                                    }

                                    // The fallback searches with the entity's string form and
                                    // accepts the hit only when its year equals the scraped year,
                                    // e.g. a 2019 row rejects a 2018 result.
                                    if (!movie.IMDbID.IsNotEmptyItems())
                                    {
                                        var movieBasic = await IMDbMather.GetMovieBasicAsync(movie.ToString());
                                        if (movieBasic != null)
                                        {
                                            if (movieBasic.Year == movie.Year)
                                            {
                                                movie.IMDbID = movieBasic.IMDbId;
                                                Console.WriteLine(movie);
                                            }
                                        }
                                    }
                                }
                                movies.AddRange(items);
                            }
                        }

                        // Only rows with a resolved id reach the playlist; the rest are dropped
                        // here.
                        var ids = movies.Where(c => c.IMDbID.IsNotEmptyItems()).Select(c => c.IMDbID).ToArray();
                        // Reports per entry whether any ids were found, using the entry name with
                        // spaces, hyphens and dots removed, e.g. "Featuring time loops" becomes
                        // "PlaylistWikiTaskFeaturingtimeloops".
                        Extension.TestUrlAsync($"https://tracker.example/api/TrackAvailability?source=PlaylistWikiTask{item.Name.Replace(" ", "").Replace("-", "").Replace(".", "")}&status={ids.IsNotEmptyItems()}&password=YOUR_PASSWORD");
                        if (ids.Any())
                        {
                            // Without a sort column, the distinct ids are passed to
                            // IMDbService.TrySortByAsync for ordering; with one, the descending
                            // page order from above is kept as is, duplicates included.
                            if (item.SortIndex == null)
                                ids = await IMDbService.TrySortByAsync(ids.Distinct().ToArray());
                            // IsTVSeries alone picks the key prefix, so two entries with the same
                            // Name, such as the films and series lists sharing a name, still write
                            // to separate keys.
                            var prefix = item.IsTVSeries == false ? "SMF_MoviesPlaylist_" : "SMF_SeriesPlaylist_";
                            var newStr = string.Join(",", ids);
                            // Compares stable hashes of the stored and new comma-joined strings; a
                            // missing index gives null, which never equals a hash, so the first
                            // run always saves.
                            if ((await Utils.GetIndexAsync(prefix + item.Name))?.FirstOrDefault()?.Value?.GetStringStableHashCode() != newStr.GetStringStableHashCode())
                            {
                                await Utils.SaveIndexAsync(prefix + item.Name, newStr);
                            }
                        }
                    }
                }
                finally
                {
                    // Releases the lock even when scraping or saving throws, so the next run need
                    // not wait for the three-hour expiry.
                    await this._cache.DeleteAsync(runKey);
                }
            }
        }
        /// <summary>
        /// One configured source page and how to read its tables; every property is set in the list
        /// in RunAsync.
        /// </summary>
        private class WikEntity
        {
            public string Name { get; set; }
            public string Uri { get; set; }
            public int YearIndex { get; set; }
            public int TitleIndex { get; set; }
            /// <summary>
            /// Cell position of a numeric column; when set, rows are ranked by it and
            /// TrySortByAsync is skipped.
            /// </summary>
            public int? SortIndex { get; set; }
            /// <summary>
            /// Positions among the page's wikitable elements; those past the end are silently
            /// ignored.
            /// </summary>
            public int[] TableIndex { get; set; }
            /// <summary>
            /// When true, RunAsync removes the entry's stored movies index instead of scraping the
            /// page.
            /// </summary>
            public bool Deleted { get; set; }
            public bool IsTVSeries { get; set; }
        }
        
        /// <summary>
        /// Turns a year cell into an integer: a plain number such as "2019" is returned as is,
        /// otherwise a full date text yields its year under the current culture.
        /// </summary>
        internal static int ParseYear(string year)
        {
            if (int.TryParse(year, out var t))
            {
                return t;
            }

            if (DateTime.TryParse(year, out var date))
            {
                return date.Year;
            }

            // Any other text throws; RunAsync's per-row catch turns this into a skipped row.
            throw new NotSupportedException();
        }
    }
}
