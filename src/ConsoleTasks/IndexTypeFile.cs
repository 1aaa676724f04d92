/*
 * Holds a file name, an IMDbID and an RID as settable strings.
 */
namespace consoletasks
{

    public class IndexTypeFile
    {
        public string FileName { get; set; }
        public string IMDbID { get; set; }
        public string RID { get; set; }
    }

}
