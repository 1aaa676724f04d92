/*
 * Pairs an integer Id with a Name for one TV network.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class TvNetworkIdsJsonGz
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
