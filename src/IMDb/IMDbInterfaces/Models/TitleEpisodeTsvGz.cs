/*
 * Ties an episode's Tconst to its parent's ParentTconst, with optional season and episode numbers.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class TitleEpisodeTsvGz
    {
        public string Tconst { get; set; }
        public string ParentTconst { get; set; }
        public int? SeasonNumber { get; set; }
        public int? EpisodeNumber { get; set; }
    }
}
