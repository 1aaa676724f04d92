/*
 * Record with an integer Id, original title, adult and video flags, and an optional popularity
 * score.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class MovieIdsJsonGz
    {
        public int Id { get; set; }
        public bool IsAdult { get; set; }
        public string OriginalTitle { get; set; }
        public double? Popularity { get; set; }
        public bool Video { get; set; }
    }
}
