/*
 * Downloads the IMDb and TMDb dataset files into a temp folder and loads them into SQL Server, one
 * set of tables per database. A load runs PrepareDBAsync to create the database, its tables and
 * its indexes under the name it is given. BulkCopyAsync then streams the rows from TSVReader in
 * batches and counts them per database. CompletedDBAsync finally drops a database that got no
 * rows, or renames it to its name without the pending suffix. The static cnn must be set before
 * any database call, and the row counts live in the instance, so those three steps must run on the
 * same IndexedService.
 */
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Index = Microsoft.SqlServer.Management.Smo.Index;

namespace IMDb;

/// <summary>
/// Downloads the IMDb and TMDb dataset files and loads each into its own dated database:
/// IMDb_{table}_{yyyyMMdd}, built under the name with the pending suffix and renamed when complete.
/// </summary>
internal class IndexedService
{
    /// <summary>
    /// The server connection string shared by every static and instance call; each connection
    /// string below is built from it.
    /// </summary>
    public static string cnn;

    const string PendingSuffix = "_pending";

    /// <summary>
    /// Files are saved here under their dataset key, and BulkCopyAsync reads them back by that same
    /// key.
    /// </summary>
    static readonly string Folder = Path.Combine(Path.GetTempPath(), "IMDb");

    /// <summary>
    /// The Datasets descriptions keyed by file name (title_ratings_tsv_gz gives title.ratings.tsv.gz).
    /// </summary>
    public static Dictionary<string, InfoFunc> IMDb_DESCRIPTIONS = Describe("_tsv_gz");

    public static Dictionary<string, InfoFunc> TMDb_DESCRIPTIONS = Describe("_json_gz");

    /// <summary>
    /// Each table's newest complete database, filled by InitDBNames.
    /// </summary>
    public static Dictionary<string, string> DbNameMap = new();

    /// <summary>
    /// Reads the non-public static properties of Datasets whose names end with the suffix;
    /// title_ratings_tsv_gz becomes the key title.ratings.tsv.gz, and each value is cast to
    /// InfoFunc.
    /// </summary>
    static Dictionary<string, InfoFunc> Describe(string suffix) =>
        typeof(Datasets).GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(p => p.Name.EndsWith(suffix))
            .ToDictionary(p => p.Name.Replace('_', '.'), p => (InfoFunc)p.GetValue(null));

    private readonly ILogger<IndexedService> _logger;

    // Rows copied per pending database by BulkCopyAsync.
    private readonly Dictionary<string, long> _copied = new();

    public IndexedService(ILogger<IndexedService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The database of a table's copy made offset days from today (UTC).
    /// </summary>
    public static string GetDatasetOffSetDbName(string table, int offset, bool pending) =>
        $"IMDb_{table}_{DateTime.UtcNow.AddDays(offset):yyyyMMdd}{(pending ? PendingSuffix : "")}";

    /// <summary>
    /// Replaces the whole map with the greatest database name per table that matches IMDb_{table}_
    /// plus eight digits. With yyyyMMdd dates, the greatest string is the newest day. Pending names
    /// do not match the pattern, and tables with no database are left out.
    /// </summary>
    public static void InitDBNames()
    {
        using var conn = new SqlConnection(cnn);
        var names = conn.Query<string>("select name from sys.databases").ToList();
        DbNameMap = IMDb_DESCRIPTIONS.Keys.Concat(TMDb_DESCRIPTIONS.Keys)
            .Select(k => k.Replace('.', '_'))
            .Select(t => (t, db: names.Where(n => Regex.IsMatch(n, $"^IMDb_{t}_\\d{{8}}$")).Max()))
            .Where(c => c.db != null)
            .ToDictionary(c => c.t, c => c.db);
    }

    /// <summary>
    /// Only enabled IMDb descriptions are downloaded; an unknown file name is ignored without
    /// error.
    /// </summary>
    public async Task DownloadIMDbAsync(string file)
    {
        // The lite datasets are read from the full file they reduce.
        if (IMDb_DESCRIPTIONS.TryGetValue(file, out var info) && info.IsEnabled)
            await DownloadAsync($"https://datasets.imdbws.com/{file.Replace("lite.", "")}", file);
    }

    public async Task DownloadTMDbAsync(string file)
    {
        // TMDb exports are named by today's UTC date as MM_dd_yyyy. The key loses .json.gz and its
        // dots become underscores, so movie.ids.json.gz is fetched as movie_ids_ followed by that
        // date.
        if (TMDb_DESCRIPTIONS.TryGetValue(file, out var info) && info.IsEnabled)
            await DownloadAsync($"http://files.tmdb.org/p/exports/{file.Replace(".json.gz", "").Replace('.', '_')}_{DateTime.UtcNow:MM_dd_yyyy}.json.gz", file);
    }

    private async Task DownloadAsync(string url, string file)
    {
        Directory.CreateDirectory(Folder);
        _logger.LogInformation("Downloading {url}", url);
        // No timeout, and reading from the headers on, let large files stream to disk without
        // buffering. A failed status throws before File.Create, so an older copy of the file stays
        // in place.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var fs = File.Create(Path.Combine(Folder, file));
        await response.Content.CopyToAsync(fs);
        _logger.LogInformation("Downloaded {file}: {length} bytes", file, fs.Length);
    }

    public async Task PrepareDBAsync(string db, IEnumerable<KeyValuePair<string, InfoFunc>> descs)
    {
        var server = GetServer();
        // An existing database of the same name is dropped, so a rerun starts from empty tables.
        if (server.Databases.Contains(db))
            server.KillDatabase(db);
        // Simple recovery lets the log space be reused during the large bulk loads.
        var database = new Database(server, db) { RecoveryModel = RecoveryModel.Simple };
        database.Create();
        foreach (var (key, info) in descs)
        {
            var name = key.Replace('.', '_');
            var table = new Table(database, name);
            foreach (var f in info.Fields)
            {
                // A field that leaves Nullable unset is nullable unless it is a primary key or an
                // identity column.
                var column = new Column(table, f.SafeName, f.DataType) { Nullable = f.Nullable ?? !(f.IsPrimaryKey || f.Identity) };
                if (f.Identity)
                {
                    column.Identity = true;
                    column.IdentitySeed = 1;
                    column.IdentityIncrement = 1;
                }
                table.Columns.Add(column);
                // MAX-length columns get no index, since SQL Server cannot use them as index keys.
                // Other fields get one only when flagged as key, index, unique or clustered.
                var max = f.DataType.SqlDataType is SqlDataType.NVarCharMax or SqlDataType.VarCharMax or SqlDataType.VarBinaryMax;
                if (max || !(f.IsPrimaryKey || f.IsIndex || f.IsUnique || f.IsClustered))
                    continue;
                // Each flagged field gets its own single-column index, named PK_{table} for the
                // primary key and IX_{table}_{field} otherwise. A key field takes its uniqueness
                // from the primary key.
                var index = new Index(table, f.IsPrimaryKey ? $"PK_{name}" : $"IX_{name}_{f.SafeName}")
                {
                    IndexKeyType = f.IsPrimaryKey ? IndexKeyType.DriPrimaryKey : IndexKeyType.None,
                    IsClustered = f.IsClustered,
                    IsUnique = f.IsUnique && !f.IsPrimaryKey
                };
                index.IndexedColumns.Add(new IndexedColumn(index, f.SafeName));
                table.Indexes.Add(index);
            }
            table.Create();
            _logger.LogInformation("Created {db}.{table}", db, name);
        }
    }

    public async Task BulkCopyAsync(string db, IEnumerable<KeyValuePair<string, InfoFunc>> descs)
    {
        using var conn = new SqlConnection(ConnectionString(db));
        await conn.OpenAsync();
        // Only enabled descriptions are loaded, each from the temp file named by its key; a
        // missing file makes TSVReader throw.
        foreach (var (key, info) in descs.Where(c => c.Value.IsEnabled))
        {
            var name = key.Replace('.', '_');
            // Identity values are left to the server; generated fields are computed from the row.
            var fields = info.Fields.Where(f => !f.Identity).ToList();
            var data = new DataTable();
            // A BulkCopyTimeout of 0 lets a single batch write run as long as it needs.
            using var bulk = new SqlBulkCopy(conn) { DestinationTableName = $"[dbo].[{name}]", BulkCopyTimeout = 0 };
            foreach (var f in fields)
            {
                data.Columns.Add(f.SafeName, typeof(object));
                bulk.ColumnMappings.Add(f.SafeName, f.SafeName);
            }
            long rows = 0;
            foreach (var s in TSVReader.Read(Path.Combine(Folder, key), info.SourceType))
            {
                try
                {
                    // A row is dropped without a log entry when any field that has an AllowValues
                    // list holds a value outside it.
                    if (fields.Any(f => f.AllowValues != null && !f.AllowValues.Contains(f.GetValue(s)?.ToString())))
                        continue;
                    // Null values become DBNull, which the DataTable takes as an empty cell.
                    data.Rows.Add(fields.Select(f => f.GetValue(s) ?? DBNull.Value).ToArray());
                }
                catch (Exception ex)
                {
                    // A row whose values fail to read is logged with its raw tab-joined text and
                    // skipped, and the load goes on.
                    _logger.LogWarning("Skipped row {row} of {file}: {error}", string.Join('\t', s), key, ex.Message);
                    continue;
                }
                // Batches of 100,000 rows keep the DataTable small; WriteAsync clears it after
                // each write.
                if (data.Rows.Count == 100000)
                    rows += await WriteAsync(bulk, data);
            }
            // Writes the last partial batch; with no rows left it adds 0.
            rows += await WriteAsync(bulk, data);
            // Counts add up over all tables of the database; 0 rows for ratings and 500 for basics
            // give 500. So CompletedDBAsync drops the database only when every table got no rows.
            _copied[db] = _copied.GetValueOrDefault(db) + rows;
            _logger.LogInformation("Copied {rows} rows into {db}.{table}", rows, db, name);
        }
    }

    private static async Task<int> WriteAsync(SqlBulkCopy bulk, DataTable data)
    {
        var count = data.Rows.Count;
        await bulk.WriteToServerAsync(data);
        data.Clear();
        return count;
    }

    public async Task CompletedDBAsync(string db, IEnumerable<KeyValuePair<string, InfoFunc>> descs)
    {
        var server = GetServer();
        // Nothing copied (the file was unchanged): the current copy stays, the empty one goes.
        if (_copied.GetValueOrDefault(db) == 0)
        {
            _logger.LogInformation("Nothing copied into {db}, dropped", db);
            server.KillDatabase(db);
            return;
        }
        // Strips the _pending suffix to get the final name. An existing database of that name is
        // dropped so that the rename can take it.
        var name = db.EndsWith(PendingSuffix) ? db[..^PendingSuffix.Length] : db;
        if (server.Databases.Contains(name))
            server.KillDatabase(name);
        server.Databases[db].Rename(name);
        _logger.LogInformation("Completed {db} as {name}", db, name);
    }

    public async Task DeleteDBLogAsync(string db)
    {
        var server = GetServer();
        if (!server.Databases.Contains(db))
            return;
        // Shrinks each log file toward zero size; a database that does not exist is ignored.
        foreach (LogFile log in server.Databases[db].LogFiles)
            log.Shrink(0, ShrinkMethod.Default);
        _logger.LogInformation("Shrunk the log of {db}", db);
    }

    public async Task DeleteDBAsync(string db)
    {
        var server = GetServer();
        if (!server.Databases.Contains(db))
            return;
        server.KillDatabase(db);
        _logger.LogInformation("Deleted {db}", db);
    }

    // Unpooled, so no idle connection keeps a database in use when it is renamed or dropped.
    private static string ConnectionString(string db = null)
    {
        var builder = new SqlConnectionStringBuilder(cnn) { Pooling = false };
        if (db != null)
            builder.InitialCatalog = db;
        return builder.ConnectionString;
    }

    /// <summary>
    /// Each call opens its own unpooled server connection, using the catalog given in cnn.
    /// </summary>
    private static Server GetServer() => new(new ServerConnection(new SqlConnection(ConnectionString())));
}
