/*
 * Pairs an integer Id with a Name for one collection entry.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class CollectionIdsJsonGz
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
