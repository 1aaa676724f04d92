/*
 * Holds a title's Tconst with an optional average rating and vote count.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class TitleRatingsTsvGz
    {
        public string Tconst { get; set; }
        public double? AverageRating { get; set; }
        public int? NumVotes { get; set; }
    }
}
