using AngleSharp;
using dalnefen.Toolkit14;
using System.Data;
using Dapper;
using IMDb;

namespace consoletasks
{
    /// <summary>
    /// What the playlist tasks share: the IMDb dataset databases, the title lookup in them, and the
    /// match and save of a page's titles.
    /// </summary>
    class PlaylistBaseTask
    {
        protected string connectionString = Consts.LookupConnectionString;

        /// <summary>
        /// Dataset table to its newest database; today's names until InitDBNamesAsync reads the server.
        /// </summary>
        protected Dictionary<string, string> DbNameMap = IndexedService.IMDb_DESCRIPTIONS.Keys.Concat(IndexedService.TMDb_DESCRIPTIONS.Keys)
            .Select(c => c.Replace('.', '_')).ToDictionary(c => c, c => IndexedService.GetDatasetOffSetDbName(c, 0, false));

        protected async Task InitDBNamesAsync(string connectionString)
        {
            this.connectionString = connectionString;
            IndexedService.cnn = connectionString;
            await Task.Run(IndexedService.InitDBNames);
            foreach (var item in IndexedService.DbNameMap)
            {
                DbNameMap[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// The IMDb id of the title with that title and start year, or null.
        /// </summary>
        protected string? FindMovie(IDbConnection db, WikiMovieEntity movie)
        {
            var sql = $@"select top 1 tconst from [{DbNameMap["title_basics_tsv_gz"]}].[dbo].[title_basics_tsv_gz]
                         where (primaryTitle = @Title or originalTitle = @Title) and startYear = @Year
                         order by case titleType when 'movie' then 0 else 1 end";
            return db.QueryFirstOrDefault<string>(sql, new { movie.Title, movie.Year });
        }

        /// <summary>
        /// Gives each title of 1970 or later its IMDb id, from the database first, else from the online match
        /// when its year is the same.
        /// </summary>
        protected async Task MatchAsync(IDbConnection db, IEnumerable<WikiMovieEntity> movies)
        {
            foreach (var movie in movies.Where(c => c.Year >= 1970 && c.Title.IsNotEmptyItems()))
            {
                movie.IMDbID = FindMovie(db, movie);
                if (movie.IMDbID.IsEmptyItems())
                {
                    var imdb = await IMDbMather.GetMovieBasicAsync(movie.ToString());
                    if (imdb is not null && imdb.Year == movie.Year)
                    {
                        movie.IMDbID = imdb.IMDbId;
                    }
                }
                if (movie.IMDbID.IsNotEmptyItems()) Console.WriteLine(movie);
            }
        }

        /// <summary>
        /// Saves the ids as the movie playlist of that name, when there are any.
        /// </summary>
        protected async Task SaveAsync(string name, IEnumerable<WikiMovieEntity> movies)
        {
            var ids = movies.Where(c => c.IMDbID.IsNotEmptyItems()).Select(c => c.IMDbID).Distinct().ToArray();
            if (ids.Any())
            {
                await Utils.SaveIndexAsync($"SMF_MoviesPlaylist_{name}", string.Join(",", ids));
            }
        }

        /// <summary>
        /// The playlist of one page: each cell's title and year, matched and saved under the name.
        /// </summary>
        protected async Task RunPageAsync(string parameter, string name, string address, string cellSelector, string titleSelector, string yearSelector)
        {
            await InitDBNamesAsync(parameter.FromBase64());
            using var db = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
            var document = await BrowsingContext.New(Configuration.Default.WithDefaultLoader()).OpenAsync(address);
            var movies = document.QuerySelectorAll(cellSelector).Select(c =>
            {
                var title = c.QuerySelector(titleSelector)?.TextContent.Trim();
                var year = c.QuerySelector(yearSelector)?.TextContent.Trim();
                return int.TryParse(year, out var y) && title.IsNotEmptyItems() ? new WikiMovieEntity { Title = title!, Year = y } : null;
            }).OfType<WikiMovieEntity>().ToArray();
            await MatchAsync(db, movies);
            await SaveAsync(name, movies);
        }

        public class WikiMovieEntity
        {
            public string Title { get; set; }
            public int Year { get; set; }
            public double? SortIndex { get; set; }
            public string? IMDbID { get; set; }

            /// <summary>
            /// "Title 2019", the text the online match searches by, and the IMDb id once known.
            /// </summary>
            public override string ToString() => IMDbID.IsNotEmptyItems() ? $"{Title} {Year} {IMDbID}" : $"{Title} {Year}";
        }
    }
}
