/*
 * Links a title's Tconst to its directors and writers, each kept as one string.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class TitleCrewTsvGz
    {
        public string Tconst { get; set; }
        public string Directors { get; set; }
        public string Writers { get; set; }
    }
}
