/*
 * Person record with an integer Id, name, adult flag and an optional popularity value.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class PersonIdsJsonGz
    {
        public int Id { get; set; }
        public bool IsAdult { get; set; }
        public string Name { get; set; }
        public double? Popularity { get; set; }
    }
}
