// Stand-in for SQL Server: one client connection. Reads TDS requests (PRELOGIN, LOGIN7, SQL
// batches, sp_executesql RPCs, transaction-manager requests, bulk loads), runs their SQL on one
// PostgreSQL connection and answers with TDS tokens.
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

sealed class TdsSession
{
    const int DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20, SelectCommand = 0xC1;

    sealed class Parameter
    {
        public string Name;
        public bool Output;
        public Column Type;
        public object Value;
    }

    readonly StandInServer server;
    readonly TcpClient client;
    readonly NetworkStream stream;
    NpgsqlConnection pg;
    NpgsqlTransaction transaction;
    long transactionId;
    int packetSize = 4096;
    byte packetId;
    string bulkTable;

    public TdsSession(StandInServer server, TcpClient client)
    {
        this.server = server;
        this.client = client;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte status, out byte[] data))
            {
                // A reset only rolls back an open transaction and forgets a pending bulk table,
                // whereas SQL Server's connection reset also clears session state such as
                // temporary tables and SET options.
                if ((status & 0x08) != 0) Reset();
                var reply = new TdsWriter();
                try
                {
                    switch (type)
                    {
                        case 0x12: PreLogin(reply); break;
                        case 0x10: Login(data, reply); break;
                        case 0x01: Batch(data, reply); break;
                        case 0x03: Rpc(data, reply); break;
                        case 0x0E: TransactionRequest(data, reply); break;
                        case 0x07: BulkLoad(data, reply); break;
                        // An attention is only acknowledged. Each request is answered before the
                        // next message is read, so nothing is cancelled here, unlike SQL Server,
                        // which stops the running request.
                        case 0x06: reply.Done(0xFD, DoneAttention, 0, 0); break;
                        default: throw new NotSupportedException("TDS message type " + type + " is not served by the stand-in");
                    }
                }
                catch (Exception e) when (e is not IOException)
                {
                    if (server.Log) Console.Error.WriteLine("error: " + e.Message);
                    reply = new TdsWriter();
                    // Every failure becomes error 50000 carrying the exception's message, where
                    // SQL Server would send its own error number, state and line.
                    reply.Error(50000, (byte)(type == 0x10 ? 14 : 16), e.Message);
                    reply.Done(0xFD, DoneError, 0, 0);
                }
                Send(0x04, reply.ToArray());
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            pg?.Dispose();
            client.Dispose();
        }
    }

    bool ReadMessage(out byte type, out byte status, out byte[] data)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        type = status = 0;
        data = null;
        bool first = true;
        while (true)
        {
            if (!Fill(header)) return false;
            if (first) (type, status, first) = (header[0], header[1], false);
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(body)) return false;
            message.Write(body);
            if ((header[1] & 0x01) != 0) break;
        }
        data = message.ToArray();
        return true;
    }

    bool Fill(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    void Send(byte type, byte[] data)
    {
        int offset = 0;
        do
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            byte[] packet = new byte[length + 8];
            packet[0] = type;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = ++packetId;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        } while (offset < data.Length);
    }

    /// <summary>A pooled connection handed out again: what its last user left open is rolled back.</summary>
    void Reset()
    {
        transaction?.Rollback();
        transaction = null;
        bulkTable = null;
    }

    static void PreLogin(TdsWriter reply)
    {
        // VERSION, ENCRYPTION (NOT_SUP: the login comes in plain text), INSTOPT, MARS, terminator.
        byte[][] options = { new byte[] { 16, 0, 0x10, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            reply.Byte(i == 3 ? 4 : i);
            reply.Byte(offset >> 8); reply.Byte(offset);
            reply.Byte(0); reply.Byte(options[i].Length);
            offset += options[i].Length;
        }
        reply.Byte(0xFF);
        foreach (byte[] option in options) reply.Bytes(option);
    }

    /// <summary>
    /// Any login is accepted, because the user name and password are never read, whereas SQL Server
    /// authenticates them; only the packet size and the database are taken from the login.
    /// </summary>
    void Login(byte[] data, TdsWriter reply)
    {
        var login = new TdsReader(data) { Pos = 8 };
        packetSize = login.Int();
        login.Pos = 68;
        int databaseOffset = login.UShort(), databaseLength = login.UShort();
        login.Pos = databaseOffset;
        string database = login.Chars(databaseLength);

        var settings = new NpgsqlConnectionStringBuilder(server.Postgres);
        if (database.Length > 0) settings.Database = database;
        pg = new NpgsqlConnection(settings.ConnectionString);
        pg.Open();

        reply.EnvChange(1, settings.Database, "master");
        reply.Token(0xAD, w =>
        {
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar("Microsoft SQL Server");
            w.Bytes(new byte[] { 16, 0, 0x10, 0 });
        });
        reply.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
        reply.EnvChange(4, packetSize.ToString(), "4096");
        reply.Done(0xFD, DoneFinal, 0, 0);
    }

    /// <summary>ALL_HEADERS: returns the query-notification request (message, options), if any.</summary>
    static (string Message, string Options)? Headers(TdsReader reader)
    {
        int start = reader.Pos, end = start + reader.Int();
        (string, string)? notification = null;
        while (reader.Pos < end)
        {
            int headerStart = reader.Pos, length = reader.Int();
            if (reader.UShort() == 1)
                notification = (reader.Chars(reader.UShort() / 2), reader.Chars(reader.UShort() / 2));
            reader.Pos = headerStart + length;
        }
        reader.Pos = end;
        return notification;
    }

    void Batch(byte[] data, TdsWriter reply)
    {
        var reader = new TdsReader(data);
        var notification = Headers(reader);
        string sql = reader.Chars((data.Length - reader.Pos) / 2);
        Execute(sql, new List<Parameter>(), notification, reply, 0xFD);
        reply.Done(0xFD, DoneFinal, 0, 0);
    }

    void Rpc(byte[] data, TdsWriter reply)
    {
        var reader = new TdsReader(data);
        var notification = Headers(reader);
        int nameLength = reader.UShort();
        string procedure = nameLength == 0xFFFF ? "#" + reader.UShort() : reader.Chars(nameLength);
        reader.UShort();
        var parameters = new List<Parameter>();
        while (reader.More && reader.Peek != 0xFF && reader.Peek != 0x80)
        {
            var parameter = new Parameter { Name = reader.BVarChar(), Output = (reader.Byte() & 0x01) != 0 };
            parameter.Type = reader.TypeInfo();
            parameter.Value = reader.Value(parameter.Type);
            parameters.Add(parameter);
        }
        // Of all procedures only sp_executesql is served; SQL Server would run any procedure the
        // client names.
        if (procedure != "#10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("procedure " + procedure + " is not served by the stand-in");

        Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), notification, reply, 0xFF);
        reply.Byte(0x79);
        reply.Int(0);
        // Output parameters go back with the values they arrived with, except for the GUIDs that
        // ServiceBroker sets, while SQL Server returns what the statement assigned.
        for (int i = 0; i < parameters.Count; i++)
        {
            if (!parameters[i].Output) continue;
            reply.Byte(0xAC);
            reply.UShort(i);
            reply.BVarChar(parameters[i].Name);
            reply.Byte(0x01);
            reply.Int(0);
            reply.UShort(0);
            reply.TypeInfo(parameters[i].Type);
            reply.Value(parameters[i].Type, parameters[i].Value);
        }
        reply.Done(0xFE, DoneFinal, 0, 0);
    }

    void TransactionRequest(byte[] data, TdsWriter reply)
    {
        var reader = new TdsReader(data);
        Headers(reader);
        int request = reader.UShort();
        byte[] descriptor = BitConverter.GetBytes(transactionId);
        // SqlClient gives a save point's name length in bytes.
        string Name() => reader.Chars(reader.Byte() / 2);
        switch (request)
        {
            case 5:
                reader.Byte();
                transaction = pg.BeginTransaction();
                reply.EnvChange(8, BitConverter.GetBytes(++transactionId), Array.Empty<byte>());
                break;
            case 7:
                transaction.Commit();
                transaction = null;
                reply.EnvChange(9, Array.Empty<byte>(), descriptor);
                break;
            case 8:
                string point = Name();
                if (point.Length > 0)
                {
                    transaction.Rollback(point);
                    break;
                }
                transaction.Rollback();
                transaction = null;
                reply.EnvChange(10, Array.Empty<byte>(), descriptor);
                break;
            case 9:
                transaction.Save(Name());
                break;
            default:
                throw new NotSupportedException("transaction request " + request + " is not served by the stand-in");
        }
        reply.Done(0xFD, DoneFinal, 0, 0);
    }

    void Execute(string sql, List<Parameter> parameters, (string Message, string Options)? notification, TdsWriter reply, int done)
    {
        if (server.Log) Console.Error.WriteLine("sql: " + sql + " [" + string.Join(", ", parameters.Select(p => p.Name + "=" + p.Value)) + "]");
        if (sql.Contains("SqlQueryNotificationService-") || sql.Contains("is_broker_enabled"))
        {
            ServiceBroker(sql, parameters, reply, done);
            return;
        }
        Match bulk = Regex.Match(sql, @"^select @@trancount; SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF", RegexOptions.IgnoreCase);
        if (bulk.Success)
        {
            BulkMetaData(bulk.Groups[1].Value, reply, done);
            return;
        }
        Match insertBulk = Regex.Match(sql, @"^insert bulk (.+?) \(", RegexOptions.IgnoreCase);
        if (insertBulk.Success)
        {
            bulkTable = TableName(insertBulk.Groups[1].Value);
            return;
        }

        // The statement runs as PostgreSQL SQL after only the rewrites of Translate, so T-SQL that
        // PostgreSQL does not accept fails here even though SQL Server would run it.
        using var command = new NpgsqlCommand(Translate(sql), pg, transaction);
        foreach (Parameter parameter in parameters)
            command.Parameters.Add(new NpgsqlParameter(parameter.Name, parameter.Value));
        int affected;
        using (NpgsqlDataReader reader = command.ExecuteReader())
        {
            do
            {
                if (reader.FieldCount == 0) continue;
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                Rows(reply, Columns(reader, rows), rows, done);
            } while (reader.NextResult());
            affected = reader.RecordsAffected;
        }
        if (affected >= 0) reply.Done(done, DoneCount, 0, affected);

        if (notification is { } request)
        {
            Match read = Regex.Match(sql, @"\bfrom\s+([^\s(;,]+)", RegexOptions.IgnoreCase);
            if (read.Success) server.Broker.Subscribe(TableName(read.Groups[1].Value), request.Options, request.Message);
        }
        Match change = Regex.Match(sql, @"^\s*(?:/\*.*?\*/\s*)?(insert|update|delete)\s+(?:into\s+|from\s+)?([^\s(]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (change.Success) server.Broker.Changed(TableName(change.Groups[2].Value), change.Groups[1].Value.ToLowerInvariant());
    }

    static List<Column> Columns(NpgsqlDataReader reader, List<object[]> rows)
    {
        var schema = reader.GetColumnSchema();
        return Enumerable.Range(0, reader.FieldCount)
            .Select(i => Column.For(reader.GetName(i), reader.GetFieldType(i), schema[i].NumericScale, rows.Select(row => row[i]))).ToList();
    }

    static void Rows(TdsWriter reply, IList<Column> columns, List<object[]> rows, int done)
    {
        reply.ColMetaData(columns);
        foreach (object[] row in rows)
        {
            reply.Byte(0xD1);
            for (int i = 0; i < columns.Count; i++) reply.Value(columns[i], row[i]);
        }
        reply.Done(done, DoneMore | DoneCount, SelectCommand, rows.Count);
    }

    /// <summary>
    /// Rewrites only the provider's own SQL that PostgreSQL rejects: "top 100 PERCENT" is dropped and
    /// "TOP n" becomes "LIMIT n" at the end of that same SELECT.
    /// </summary>
    public static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\btop\s+100\s+percent\b", "", RegexOptions.IgnoreCase);
        for (Match top = Regex.Match(sql, @"\bTOP\s+(\d+)\s", RegexOptions.IgnoreCase); top.Success; top = Regex.Match(sql, @"\bTOP\s+(\d+)\s", RegexOptions.IgnoreCase))
        {
            int end = top.Index + top.Length, depth = 0;
            for (; end < sql.Length; end++)
            {
                char c = sql[end];
                if (c == '\'') end = sql.IndexOf('\'', end + 1) is int close && close >= 0 ? close : sql.Length - 1;
                else if (c == '(') depth++;
                else if (c == ')' && depth-- == 0) break;
                else if (c == ';' && depth == 0) break;
            }
            sql = sql.Substring(0, top.Index) + sql.Substring(top.Index + top.Length, end - top.Index - top.Length)
                + " LIMIT " + top.Groups[1].Value + " " + sql.Substring(end);
        }
        return sql;
    }

    /// <summary>A SQL Server table name ([dbo].[t], dbo.t, t) as PostgreSQL knows it.</summary>
    static string TableName(string name) =>
        name.Split('.').Last().Trim('[', ']', '"').ToLowerInvariant();

    /// <summary>What SqlDependency.Start and its listener ask of Service Broker, served from memory.</summary>
    void ServiceBroker(string sql, List<Parameter> parameters, TdsWriter reply, int done)
    {
        if (sql.Contains("is_broker_enabled"))
        {
            // Service Broker is always reported as enabled, whatever SQL Server's database setting
            // would say.
            Rows(reply, new[] { new Column { Name = "is_broker_enabled", Type = Column.BitN, Length = 1 } }, new List<object[]> { new object[] { true } }, done);
            return;
        }
        Match receive = Regex.Match(sql, @"WAITFOR\s*\(\s*RECEIVE .+? from \[?([^\]\)]+)\]?\s*\)", RegexOptions.IgnoreCase);
        if (receive.Success)
        {
            Parameter timeout = parameters.FirstOrDefault(p => p.Name == "@p2");
            object[] message = server.Broker.Receive(receive.Groups[1].Value, Convert.ToInt32(timeout?.Value ?? 0), server.Stopping);
            Rows(reply, Broker.ReceiveColumns, message == null ? new List<object[]>() : new List<object[]> { message }, done);
            return;
        }
        Match queue = Regex.Match(sql, @"CREATE QUEUE \[?([^\]\s]+)\]?", RegexOptions.IgnoreCase);
        if (queue.Success) server.Broker.CreateQueue(queue.Groups[1].Value);
        foreach (Parameter output in parameters.Where(p => p.Output && p.Type.Type == Column.Guid))
            output.Value = Guid.NewGuid();
    }

    /// <summary>
    /// SqlBulkCopy's first batch: @@trancount, the destination's columns (no rows) and a collation
    /// row for each column.
    /// </summary>
    void BulkMetaData(string table, TdsWriter reply, int done)
    {
        var intColumn = new Column { Name = "", Type = Column.IntN, Length = 4 };
        Rows(reply, new[] { intColumn }, new List<object[]> { new object[] { transaction == null ? 0 : 1 } }, done);

        using var command = new NpgsqlCommand("SELECT * FROM " + TableName(table) + " LIMIT 0", pg, transaction);
        List<Column> columns;
        using (NpgsqlDataReader reader = command.ExecuteReader())
            columns = Columns(reader, new List<object[]>());
        Rows(reply, columns, new List<object[]>(), done);

        var collations = new[]
        {
            new Column { Name = "colid", Type = Column.IntN, Length = 4 },
            new Column { Name = "name", Type = Column.NVarChar, Length = 0xFFFF },
            new Column { Name = "tds_collation", Type = Column.VarBinary, Length = 0xFFFF },
            new Column { Name = "collation", Type = Column.NVarChar, Length = 0xFFFF },
        };
        // The collation columns are always null here, whereas SQL Server names the collation of
        // each character column.
        Rows(reply, collations, columns.Select((c, i) => new object[] { i + 1, c.Name, null, null }).ToList(), done);
    }

    /// <summary>The bulk-load message after "insert bulk": COLMETADATA, ROW tokens, DONE.</summary>
    void BulkLoad(byte[] data, TdsWriter reply)
    {
        var reader = new TdsReader(data);
        var columns = new List<Column>();
        NpgsqlCommand insert = null;
        int rows = 0;
        try
        {
            while (reader.More)
            {
                int token = reader.Byte();
                if (token == 0x81)
                {
                    int count = reader.UShort();
                    for (int i = 0; i < count; i++)
                    {
                        reader.Int();
                        reader.UShort();
                        Column column = reader.TypeInfo();
                        column.Name = reader.BVarChar();
                        columns.Add(column);
                    }
                    insert = new NpgsqlCommand("INSERT INTO " + bulkTable + "(" + string.Join(",", columns.Select(c => "\"" + c.Name.Replace("\"", "\"\"") + "\""))
                        + ") VALUES(" + string.Join(",", columns.Select((c, i) => "@p" + i)) + ")", pg, transaction);
                }
                else if (token == 0xD1)
                {
                    insert.Parameters.Clear();
                    for (int i = 0; i < columns.Count; i++) insert.Parameters.Add(new NpgsqlParameter("p" + i, reader.Value(columns[i])));
                    rows += insert.ExecuteNonQuery();
                }
                else break;
            }
        }
        finally
        {
            insert?.Dispose();
        }
        server.Broker.Changed(bulkTable, "insert");
        bulkTable = null;
        reply.Done(0xFD, DoneCount, 0, rows);
    }
}
