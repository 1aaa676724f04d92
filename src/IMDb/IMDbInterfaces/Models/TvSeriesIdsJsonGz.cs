/*
 * Series record with an integer Id, original name and an optional popularity value.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class TvSeriesIdsJsonGz
    {
        public int Id { get; set; }
        public string OriginalName { get; set; }
        public double? Popularity { get; set; }
    }
}
