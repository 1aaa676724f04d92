/*
 * Pairs an integer Id with a Name for one production company.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class ProductionCompanyIdsJsonGz
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
