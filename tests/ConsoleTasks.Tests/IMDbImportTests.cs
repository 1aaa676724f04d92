/*
 * Tests the dataset reader and its field descriptions on small gzip files written to a temporary
 * folder. TSVReader.Read yields each data row as a string array, and Value converts one cell
 * through the named field's description. Together they pin the parsing rules: \N cells, short
 * rows, culture, normalized names, allowed title types, JSON lines, dated database names and
 * hash-based skipping.
 */
using System.Globalization;
using System.IO.Compression;
using IMDb;
using Xunit;

namespace ConsoleTasks.Tests
{
    public class IMDbImportTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder, which Dispose
        /// deletes.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("imdbtests").FullName;

        public void Dispose()
        {
            // CheckHash is static, so it is switched off here in case a test fails while it is on
            // and would make later reads skip files.
            TSVReader.CheckHash = false;
            Directory.Delete(_dir, true);
        }

        string Gz(string name, params string[] lines)
        {
            var path = Path.Combine(_dir, name);
            // The using declaration disposes the writer before the method returns, which finishes
            // the gzip stream before the caller reads the file.
            using var writer = new StreamWriter(new GZipStream(File.Create(path), CompressionLevel.Fastest));
            foreach (var line in lines)
                writer.WriteLine(line);
            return path;
        }

        static object Value(Dictionary<string, InfoFunc> descs, string file, string field, string[] row) =>
            descs[file].Fields.Single(f => f.Name == field).GetValue(row);

        [Fact]
        public void TsvRows_GiveTheDatasetValues()
        {
            // The header line yields no row. tt2 has \N in both value columns, and tt3 has no
            // value columns at all.
            var ratings = TSVReader.Read(Gz("r.tsv.gz", "tconst\taverageRating\tnumVotes", "tt1\t7.5\t12", "tt2\t\\N\t\\N", "tt3"), SourceType.TSV).ToList();
            var d = IndexedService.IMDb_DESCRIPTIONS;
            Assert.Equal(3, ratings.Count);
            Assert.Equal(7.5f, Value(d, "title.ratings.tsv.gz", "averageRating", ratings[0]));
            // Trace: \N is read as an empty string and numVotes turns it into null, while tt3's
            // missing averageRating becomes 0.
            Assert.Equal("", ratings[1][1]);
            Assert.Null(Value(d, "title.ratings.tsv.gz", "numVotes", ratings[1]));
            Assert.Equal(0f, Value(d, "title.ratings.tsv.gz", "averageRating", ratings[2]));
            // a machine whose culture writes decimals with a comma reads the dataset's dots all the same
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal(7.5f, Value(d, "title.ratings.tsv.gz", "averageRating", ratings[0])); }
            finally { CultureInfo.CurrentCulture = culture; }

            var name = TSVReader.Read(Gz("n.tsv.gz", "header", "nm1\tFred Astaire\t1899\t\\N\tactor\ttt1"), SourceType.TSV).Single();
            Assert.Equal("FRED ASTAIRE", Value(d, "name.basics.tsv.gz", "primaryNameNormalized", name));
            Assert.Null(Value(d, "name.basics.tsv.gz", "deathYear", name));

            // Only the lite title file restricts title types: movie is allowed, short is not, and
            // the full file's titleType has no list.
            var allowed = d["lite.title.basics.tsv.gz"].Fields.Single(f => f.AllowValues != null);
            Assert.Contains("movie", allowed.AllowValues);
            Assert.DoesNotContain("short", allowed.AllowValues);
            Assert.Null(d["title.basics.tsv.gz"].Fields.Single(f => f.Name == "titleType").AllowValues);
        }

        [Fact]
        public void JsonLines_GiveValuesInOrder()
        {
            var row = TSVReader.Read(Gz("m.json.gz", "{\"adult\":false,\"id\":3924,\"original_title\":\"Blondie\",\"popularity\":2,\"video\":true}"), SourceType.JSON).Single();
            var d = IndexedService.TMDb_DESCRIPTIONS;
            Assert.Equal(3924, Value(d, "movie.ids.json.gz", "id", row));
            Assert.Equal(false, Value(d, "movie.ids.json.gz", "isAdult", row));
            Assert.Equal(true, Value(d, "movie.ids.json.gz", "video", row));
            Assert.Equal("Blondie", Value(d, "movie.ids.json.gz", "original_title", row));
            // The keyword id file is described but switched off.
            Assert.False(d["keyword.ids.json.gz"].IsEnabled);
        }

        [Fact]
        public void DbNames_ByOffset()
        {
            var day = DateTime.UtcNow.AddDays(-2).ToString("yyyyMMdd");
            var pending = IndexedService.GetDatasetOffSetDbName("title_ratings_tsv_gz", -2, true);
            var complete = IndexedService.GetDatasetOffSetDbName("title_ratings_tsv_gz", -2, false);
            // Both names use the UTC day two days back, and the pending name is the complete name
            // with more appended.
            Assert.Equal($"IMDb_title_ratings_tsv_gz_{day}", complete);
            Assert.StartsWith(complete, pending);
            Assert.NotEqual(complete, pending);
        }

        [Fact]
        public void CheckHash_SkipsAnUnchangedFile()
        {
            var path = Gz("h.tsv.gz", "tconst", "tt1");
            TSVReader.CheckHash = true;
            Assert.Single(TSVReader.Read(path, SourceType.TSV).ToList());
            // With CheckHash on, a second read of the unchanged file yields nothing. Rewriting it
            // with another row makes it readable again, and with CheckHash off every read returns
            // the rows.
            Assert.Empty(TSVReader.Read(path, SourceType.TSV).ToList());
            Gz("h.tsv.gz", "tconst", "tt1", "tt2");
            Assert.Equal(2, TSVReader.Read(path, SourceType.TSV).Count());
            TSVReader.CheckHash = false;
            Assert.Equal(2, TSVReader.Read(path, SourceType.TSV).Count());
        }
    }
}
