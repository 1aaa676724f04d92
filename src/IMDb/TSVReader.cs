using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IMDb;

/// <summary>
/// Reads a downloaded dataset file (gzip) into the string rows the FieldDesc.GetValue readers take.
/// </summary>
internal static class TSVReader
{
    /// <summary>
    /// When on, a file whose SHA-256 equals the one stored beside it (NAME.hash) by the last read
    /// yields no rows, and a finished read stores the file's hash.
    /// </summary>
    public static bool CheckHash { get; set; }

    static readonly JsonSerializerSettings _json = new() { DateParseHandling = DateParseHandling.None };

    /// <summary>
    /// TSV: the header row is skipped and \N becomes an empty string. JSON: one object a line,
    /// its property values in order, as text (false gives "False").
    /// </summary>
    public static IEnumerable<string[]> Read(string path, SourceType type)
    {
        var hashFile = path + ".hash";
        string hash = null;
        if (CheckHash)
        {
            using (var fs = File.OpenRead(path))
                hash = Convert.ToHexString(SHA256.HashData(fs));
            if (File.Exists(hashFile) && File.ReadAllText(hashFile) == hash)
                yield break;
        }
        using (var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress)))
        {
            if (type == SourceType.TSV)
                reader.ReadLine();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0)
                    continue;
                yield return type == SourceType.TSV
                    ? line.Split('\t').Select(c => c == @"\N" ? "" : c).ToArray()
                    : JsonConvert.DeserializeObject<JObject>(line, _json).Properties().Select(p => p.Value.ToString()).ToArray();
            }
        }
        if (CheckHash)
            File.WriteAllText(hashFile, hash);
    }
}
