// Stand-in for SQL Server, not the real server: a TDS 7.4 listener without TLS (connection strings say Encrypt=False)
// on SQL_PORT that runs the statements it is sent on SQLite. Database NAME is made from DATA_DIR/sql/NAME.sql (SQLite
// statements) the first time it is named and kept, with what calls write into it, until reset; stored procedure NAME
// runs DATA_DIR/sql/procs/NAME.sql in the connection's database with the call's parameters bound.
// T-SQL translated: TOP N, the dbo schema part, COLLATE DATABASE_DEFAULT, sys.databases.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class SqlServer : IModule
{
    // SQL_Latin1_General_CP1_CI_AS
    static readonly byte[] collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    readonly string dir = Directory.CreateTempSubdirectory("standin-sql").FullName;
    readonly object gate = new();

    public SqlServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, S.SqlPort);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public Task<IResult?> Route(HttpContext ctx, string host, int port, string path) => Task.FromResult<IResult?>(null);

    public object State()
    {
        lock (gate)
            return Directory.GetFiles(dir, "*.db").ToDictionary(Path.GetFileNameWithoutExtension, f =>
            {
                using var c = Open(f);
                return Query(c, "select name from sqlite_master where type = 'table' order by name", []).Rows
                    .ToDictionary(t => (string)t[0]!, t =>
                    {
                        var (cols, rows) = Query(c, $"select * from [{t[0]}]", []);
                        return rows.Select(r => cols.Zip(r).ToDictionary(e => e.First, e => e.Second));
                    });
            });
    }

    public void Reset()
    {
        lock (gate)
            foreach (var f in Directory.GetFiles(dir)) File.Delete(f);
    }

    static SqliteConnection Open(string file)
    {
        var c = new SqliteConnection($"Data Source={file};Pooling=False");
        c.Open();
        return c;
    }

    static (string[] Columns, List<object?[]> Rows) Query(SqliteConnection c, string sql, Dictionary<string, object?> parameters)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var rows = new List<object?[]>();
        var columns = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
        while (r.Read()) rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray());
        // Only the first statement's rows are returned, whereas SQL Server sends every result set
        // of a batch.
        while (r.NextResult()) { } // the script's further statements
        return (columns, rows);
    }

    /// <summary>The SQLite file of database NAME, made from its script the first time; null when there is no such database.</summary>
    string? Database(string name)
    {
        var file = Path.Join(dir, name + ".db");
        var script = Path.Join(S.Dir, "sql", name + ".sql");
        lock (gate)
        {
            if (!File.Exists(file) && File.Exists(script))
            {
                try { using var c = Open(file); Query(c, File.ReadAllText(script), []); }
                catch { File.Delete(file); throw; }
            }
            return File.Exists(file) ? file : null;
        }
    }

    async Task Serve(TcpClient client)
    {
        using var _ = client;
        var net = client.GetStream();
        var db = "master";
        try
        {
            while (await Receive(net) is var (type, body) && body != null)
            {
                var w = new BinaryWriter(new MemoryStream());
                switch (type)
                {
                    // Encryption is refused whatever the client asks, so a client that requires it
                    // fails here, where SQL Server would negotiate TLS.
                    case 18: // PRELOGIN: VERSION 16.0, ENCRYPTION 2 (not supported)
                        w.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]);
                        break;
                    // User and password are not checked, and an unknown database still logs in and
                    // runs on an empty in-memory SQLite database, where SQL Server rejects the
                    // login.
                    case 16: // LOGIN7: the database is at offset 68 (offset, length in characters)
                        var at = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(68));
                        var length = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(70));
                        if (length > 0) db = Encoding.Unicode.GetString(body, at, length * 2);
                        // Only a collation ENVCHANGE and a LOGINACK follow, whereas SQL Server
                        // also reports database, language and packet size.
                        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(collation); w.Write((byte)0);
                        var program = Encoding.Unicode.GetBytes("CloudStandIn");
                        w.Write((byte)0xAD); w.Write((ushort)(10 + program.Length)); w.Write((byte)1); w.Write([0x74, 0, 0, 4]);
                        w.Write((byte)(program.Length / 2)); w.Write(program); w.Write([16, 0, 0, 0]);
                        Done(w, 0xFD, 0, 0);
                        break;
                    case 1: // SQL batch
                        Execute(w, db, Encoding.Unicode.GetString(body, BitConverter.ToInt32(body), body.Length - BitConverter.ToInt32(body)), [], false);
                        break;
                    case 3: // RPC
                        try { Rpc(w, db, new BinaryReader(new MemoryStream(body, BitConverter.ToInt32(body), body.Length - BitConverter.ToInt32(body)))); }
                        catch (NotSupportedException e) { Error(w, e.Message, 0xFE); }
                        break;
                    default:
                        Error(w, $"Packet type {type} is not served.", 0xFD);
                        break;
                }
                await Send(net, ((MemoryStream)w.BaseStream).ToArray());
            }
        }
        catch (IOException) { }
    }

    static async Task<(byte Type, byte[]? Body)> Receive(NetworkStream net)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            try { await net.ReadExactlyAsync(header); }
            catch (EndOfStreamException) { return (0, null); }
            var data = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await net.ReadExactlyAsync(data);
            body.Write(data);
            if ((header[1] & 1) == 1) return (header[0], body.ToArray());
        }
    }

    static async Task Send(NetworkStream net, byte[] body)
    {
        const int size = 4096 - 8;
        var at = 0;
        byte id = 1;
        do
        {
            var n = Math.Min(size, body.Length - at);
            var packet = new byte[8 + n];
            packet[0] = 4;
            packet[1] = (byte)(at + n == body.Length ? 1 : 0); // the last packet ends the message
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = id++;
            body.AsSpan(at, n).CopyTo(packet.AsSpan(8));
            await net.WriteAsync(packet);
            at += n;
        } while (at < body.Length);
    }

    void Rpc(BinaryWriter w, string db, BinaryReader r)
    {
        var nameLength = r.ReadUInt16();
        var proc = nameLength == 0xFFFF ? r.ReadUInt16().ToString() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16(); // option flags
        var parameters = new List<(string Name, object? Value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte(); // status flags
            parameters.Add((name, Value(r)));
        }
        var script = Path.Join(S.Dir, "sql", "procs", proc.Trim('[', ']') + ".sql");
        if (proc == "10") // sp_executesql: the statement, the parameters' declarations, then the parameters
            Execute(w, db, (string)parameters[0].Value!, parameters.Skip(2).ToDictionary(p => p.Name, p => p.Value), true);
        else if (File.Exists(script))
            Execute(w, db, File.ReadAllText(script), parameters.ToDictionary(p => p.Name, p => p.Value), true, true);
        else
            Error(w, $"Could not find stored procedure '{proc}'.", 0xFE);
    }

    /// <summary>A parameter's value, by its TYPE_INFO: the nvarchar and int parameters the code sends.</summary>
    static object? Value(BinaryReader r)
    {
        // Only NVARCHAR and INTN parameters are read. Others, such as datetime or decimal, which
        // SQL Server takes, end the call with an error.
        var type = r.ReadByte();
        switch (type)
        {
            case 0xE7: // NVARCHAR: max length, collation, length (0xFFFF: null), UTF-16
                r.ReadBytes(7);
                var length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            case 0x26: // INTN: max length, length (0: null), little-endian
                r.ReadByte();
                var data = r.ReadBytes(r.ReadByte());
                return data.Length switch { 0 => null, 1 => data[0], 2 => BitConverter.ToInt16(data), 4 => BitConverter.ToInt32(data), _ => BitConverter.ToInt64(data) };
            default:
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not served.");
        }
    }

    /// <summary>Runs T-SQL on SQLite in the connection's database and writes its results, or its error.</summary>
    void Execute(BinaryWriter w, string db, string sql, Dictionary<string, object?> parameters, bool rpc, bool proc = false)
    {
        var final = (byte)(rpc ? 0xFE : 0xFD);
        try
        {
            var named = new List<string>();
            // Without COLLATE, text comparisons use SQLite's case-sensitive BINARY collation
            // unless the script declares another, unlike the case-insensitive collation reported
            // at login.
            sql = Regex.Replace(sql, @"\s+COLLATE\s+DATABASE_DEFAULT\b", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\[?(\w+)\]?\.\[?dbo\]?\.", m =>
            {
                var name = m.Groups[1].Value;
                if (string.Equals(name, db, StringComparison.OrdinalIgnoreCase)) return "[main].";
                named.Add(name);
                return $"[{name}].";
            }, RegexOptions.IgnoreCase);
            // Only a TOP N that opens the text becomes LIMIT, so TOP (N) or a TOP anywhere else
            // reaches SQLite unchanged.
            var top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success) sql = $"select {sql[top.Length..].TrimEnd().TrimEnd(';')} limit {top.Groups[1].Value}";
            if (Regex.IsMatch(sql, @"\bsys\.databases\b", RegexOptions.IgnoreCase))
            {
                // This sys.databases has only a name column, whereas SQL Server's view has many
                // more.
                sql = Regex.Replace(sql, @"\bsys\.databases\b", "(select value as name from json_each(@sys_databases))", RegexOptions.IgnoreCase);
                var scripts = Path.Join(S.Dir, "sql");
                parameters["@sys_databases"] = JsonSerializer.Serialize((Directory.Exists(scripts) ? Directory.GetFiles(scripts, "*.sql") : [])
                    .Concat(Directory.GetFiles(dir, "*.db")).Select(Path.GetFileNameWithoutExtension).Distinct().Order());
            }

            using var c = Open(Database(db) ?? ":memory:");
            foreach (var name in named.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (Database(name) is not { } file) continue;
                using var attach = c.CreateCommand();
                attach.CommandText = $"attach database @file as [{name}]";
                attach.Parameters.AddWithValue("@file", file);
                attach.ExecuteNonQuery();
            }
            // A procedure's rows are not sent and its return status is always 0, while SQL Server
            // returns both as the procedure sets them.
            if (proc)
            {
                Query(c, sql, parameters);
            }
            else
            {
                var (columns, rows) = Query(c, sql, parameters);
                if (columns.Length > 0) Rows(w, columns, rows);
                Done(w, (byte)(rpc ? 0xFF : 0xFD), (ushort)(rpc ? 0x11 : 0x10), rows.Count);
            }
            if (rpc)
            {
                w.Write((byte)0x79); w.Write(0); // RETURNSTATUS 0
                Done(w, 0xFE, 0, 0);
            }
        }
        catch (Exception e) when (e is SqliteException or IOException)
        {
            Error(w, e.Message, final);
        }
    }

    /// <summary>COLMETADATA and ROW tokens; a column's type is that of its first value: bigint, float, else nvarchar.</summary>
    static void Rows(BinaryWriter w, string[] columns, List<object?[]> rows)
    {
        // Integer columns are always reported as bigint, so a client reading one as a 32-bit int
        // fails where a SQL Server int column would work.
        var types = columns.Select((_, i) => rows.Select(r => r[i]).FirstOrDefault(v => v != null) switch
        {
            long => (byte)0x26,
            double => (byte)0x6D,
            _ => (byte)0xE7,
        }).ToArray();
        w.Write((byte)0x81); w.Write((ushort)columns.Length);
        for (var i = 0; i < columns.Length; i++)
        {
            w.Write(0); w.Write((ushort)1); w.Write(types[i]);
            if (types[i] is 0x26 or 0x6D) w.Write((byte)8);
            else w.Write((ushort)8000);
            if (types[i] == 0xE7) w.Write(collation);
            B(w, columns[i]);
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < columns.Length; i++)
            {
                var v = row[i];
                switch (types[i])
                {
                    case 0x26 or 0x6D when v == null: w.Write((byte)0); break;
                    case 0x26: w.Write((byte)8); w.Write(Convert.ToInt64(v)); break;
                    case 0x6D: w.Write((byte)8); w.Write(Convert.ToDouble(v)); break;
                    case var _ when v == null: w.Write((ushort)0xFFFF); break;
                    default: var s = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!); w.Write((ushort)s.Length); w.Write(s); break;
                }
            }
        }
    }

    static void Done(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token); w.Write(status); w.Write((ushort)0); w.Write(count);
    }

    /// <summary>ERROR (class 16) and the closing DONE with its error bit.</summary>
    static void Error(BinaryWriter w, string message, byte done)
    {
        var server = Encoding.Unicode.GetBytes("CloudStandIn");
        w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length + 1 + 4));
        // Every error is number 50000, state 1, class 16, so code testing for a particular SQL
        // Server error number never matches.
        w.Write(50000); w.Write((byte)1); w.Write((byte)16);
        w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
        w.Write((byte)(server.Length / 2)); w.Write(server); w.Write((byte)0); w.Write(1);
        Done(w, done, 2, 0);
    }

    static void B(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s));
    }
}
