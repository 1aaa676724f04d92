/*
 * Person record keyed by the string Nconst, holding the name and a normalized copy, optional birth
 * and death years, and professions and titles each as one string.
 */
namespace IMDb.IMDbInterfaces.Models
{
    internal class NameBasicsTsvGz
    {
        public string Nconst { get; set; }
        public string PrimaryName { get; set; }

        public string PrimaryNameNormalized { get; set; }

        public int? BirthYear { get; set; }
        public int? DeathYear { get; set; }
        public string PrimaryProfession { get; set; }
        public string KnownForTitles { get; set; }
    }
}
