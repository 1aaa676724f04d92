/*
 * Rebuilds dataset databases for each comma-separated table named in a base64 JSON parameter.
 * RunAsync first rewrites the static IndexedService connection string and creates _indexed;
 * UpdateTableAsync depends on both, so RunAsync must run first. For each table, UpdateTableAsync
 * skips the work when a database of that name is already listed, unless Force is set. Otherwise it
 * downloads the source files and loads them into a pending database through a prepare, bulk-copy
 * and complete sequence, refreshes the name map and drops older offsets. After each table,
 * RunAsync calls a sync endpoint so other services pick up the new database names.
 */
using IMDb;
using Microsoft.Extensions.Logging;

namespace consoletasks
{
    class IMDbDailyTask : ITask
    {
        public class Param
        {
            public string Connection { get; set; }
            public string Table { get; set; }
            public string Database { get; set; } 
            public bool Force { get; set; }
        }

        public async Task RunAsync(string parameter)
        {
            var param = parameter.FromBase64().FromJSONObject<Param>();

            // The connection string is rewritten by swapping "sql." for "sql2." and "Lookup" for
            // "IMDb". The field is static, so the change applies to every IndexedService user in
            // the process.
            IndexedService.cnn = param.Connection.Replace("sql.","sql2.").Replace("Lookup", "IMDb");
            _indexed = new(new Logger());
            foreach (var table in param.Table.Split(','))
            {
                await UpdateTableAsync(table, param.Force);
                using var http = new HttpClient();
                using var _ = await http.GetAsync($"http://{Consts.SPIMDbHostName}/api/Sync/UpdateDBNames");
            }
        }

        public async Task UpdateTableAsync(string table, bool force, int offset = 0)
        {
            // Both names are for the same table and offset; the true flag selects the pending
            // name.
            var dbPending = IndexedService.GetDatasetOffSetDbName(table, offset, true);
            var db = IndexedService.GetDatasetOffSetDbName(table, offset, false);
            if (!force)
            {
                // The remote list is split on commas. If it is empty, the check is skipped and the
                // rebuild goes ahead as if Force were set.
                var str = await "http://gcp.mediahub.example/dl/files/tsv/ixrevik_utils_databases_all/0.tsv".GetUrlStringAsync();
                if(str.IsNotEmptyItems())
                {
                    var arr = str.Split(',');
                    if (arr.Contains(db)) {
                        Utils.Log($"{db} Exists");
                        return;
                    }
                    if (arr.Contains(dbPending))
                    {
                        Utils.Log($"{dbPending} Exists");
                        return;
                    }
                }
            }

            // Table names use underscores where file names use dots, so "title_ratings_tsv_gz"
            // becomes "title.ratings.tsv.gz". That name is the key for both downloads and
            // GetByName.
            var file = table.Replace('_', '.');
            await _indexed.DownloadIMDbAsync(file);
            await _indexed.DownloadTMDbAsync(file);
         
            // CheckHash is a static flag that is reset for every table, so only the ratings table
            // reads with it turned on.
            if (table == "title_ratings_tsv_gz")
                TSVReader.CheckHash = true;
            else
                TSVReader.CheckHash = false;

            // The pending database's log is cleared before preparing and again after the bulk
            // copy, just before the database is marked complete.
            await _indexed.DeleteDBLogAsync(dbPending);

            await _indexed.PrepareDBAsync(dbPending, GetByName(file));
        
            await _indexed.BulkCopyAsync(dbPending, GetByName(file));

            await _indexed.DeleteDBLogAsync(dbPending);
            await _indexed.CompletedDBAsync(dbPending, GetByName(file));

            IndexedService.InitDBNames();
            Utils.Log(IndexedService.DbNameMap.ToJSONString(true, true));
            // Offsets -2 through -19 (18 databases) are deleted, which leaves offsets 0 and -1 in
            // place.
            for (int i=2;i<20;i++)
            {
                var dbOffset = IndexedService.GetDatasetOffSetDbName(table, -i, false);
                await _indexed.DeleteDBAsync(dbOffset);
            }
        }
        /// <summary>
        /// Returns the IMDb description entries matching the key, otherwise the TMDb ones,
        /// otherwise null. A null result is passed on to PrepareDBAsync and BulkCopyAsync as is.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, IMDb.InfoFunc>> GetByName(string key)
        {
            if(IndexedService.IMDb_DESCRIPTIONS.Where(c => c.Key == key).Count() > 0)
                return IndexedService.IMDb_DESCRIPTIONS.Where(c => c.Key == key);
            if (IndexedService.TMDb_DESCRIPTIONS.Where(c => c.Key == key).Count() > 0)
                return IndexedService.TMDb_DESCRIPTIONS.Where(c => c.Key == key);
            return null;
        }

        /// <summary>
        /// Assigned in RunAsync; UpdateTableAsync uses it without checking.
        /// </summary>
        private IMDb.IndexedService _indexed;

        /// <summary>
        /// Reports every level as enabled, returns itself as the scope and does nothing on Dispose.
        /// Log serializes only the state to JSON and ignores the level, the exception and the
        /// formatter.
        /// </summary>
        public class Logger : ILogger<IndexedService>, IDisposable
        {
            public IDisposable BeginScope<TState>(TState state) => this;

            public void Dispose()
            {

            }

            public bool IsEnabled(LogLevel logLevel)
            {
                return true;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                Utils.Log(state.ToJSONString());
            }
        }
    }
}
