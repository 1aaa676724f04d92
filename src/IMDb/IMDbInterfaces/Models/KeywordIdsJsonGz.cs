/*
 * Pairs an integer Id with a Name for one keyword entry.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class KeywordIdsJsonGz
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
