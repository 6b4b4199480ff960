// A stand-in for SQL Server, which can't be had on these machines: it listens on 127.0.0.1, speaks
// the part of TDS 7.4 that System.Data.SqlClient uses for the program's calls, and runs the SQL on
// SQLite, one file per database. T-SQL that SQLite can't parse is kept unrun: CREATE PROCEDURE and
// CREATE TYPE ... AS TABLE only register their names (sysobjects, sys.types), and a call of a
// registered procedure is recorded in the table rpc_calls instead of being run.
// Start: dotnet run --project stubs/SqlServer -- [port, default 14330] [data folder, default data]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
            Directory.CreateDirectory(folder);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{port}, databases in {folder}");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, folder).Run()) { IsBackground = true }.Start();
            }
        }
    }

    class TdsError : Exception
    {
        public int Number;
        public TdsError(int number, string message) : base(message) { Number = number; }
    }

    class Session
    {
        const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly string folder;
        SqliteConnection db;
        int packetSize = 4096;
        byte packetId;

        public Session(TcpClient client, string folder)
        {
            this.client = client;
            this.folder = folder;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] message = ReadMessage(out byte type);
                    if (message == null) break;
                    var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    try
                    {
                        switch (type)
                        {
                            case 0x12: Prelogin(w); break;
                            case 0x10: Login(new Reader(message), w); break;
                            case 0x01: Batch(new Reader(message), w); break;
                            case 0x03: Rpc(new Reader(message), w); break;
                            case 0x06: Done(w, DONE, 0x20, 0, 0); break;
                            // Any other request, such as a transaction manager request, gets a
                            // bare DONE and changes nothing, whereas SQL Server begins, commits or
                            // rolls back the transaction it asks for.
                            default: Done(w, DONE, 0, 0, 0); break;
                        }
                    }
                    catch (TdsError e)
                    {
                        w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        Error(w, e);
                        Done(w, type == 0x03 ? DONEPROC : DONE, 0x02, 0, 0);
                    }
                    Send(((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("connection closed: " + e.Message);
            }
            finally
            {
                db?.Dispose();
                client.Dispose();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(8);
                if (header == null) return null;
                type = header[0];
                byte[] body = ReadExactly(((header[2] << 8) | header[3]) - 8);
                if (body == null) return null;
                message.Write(body);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        void Send(byte[] payload)
        {
            int offset = 0;
            do
            {
                int size = Math.Min(packetSize - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                int length = size + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, ++packetId, 0 });
                stream.Write(payload, offset, size);
                offset += size;
            } while (offset < payload.Length);
        }

        void Prelogin(BinaryWriter w)
        {
            // Options: version, encryption (2: not supported), instance, MARS (0: off); then their values.
            w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF });
            w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
        }

        /// <summary>
        /// Any user name and password are accepted, since only the packet size and the database
        /// name are read from the login record, whereas SQL Server checks them and refuses a wrong
        /// login with error 18456; a database that does not exist is created as an empty SQLite
        /// file instead of the login failing with error 4060.
        /// </summary>
        void Login(Reader r, BinaryWriter w)
        {
            packetSize = Math.Clamp(r.Int32At(8), 512, 32767);
            string database = r.StringAt(r.UInt16At(68), r.UInt16At(70));
            Console.WriteLine($"login: database {database}");
            db?.Dispose();
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, database + ".db"), Pooling = false }.ToString());
            db.Open();
            Exec("ATTACH DATABASE $path AS sys", ("$path", Path.Combine(folder, database + ".sys.db")));
            // sysobjects here holds only procedures named by KeepTSql, and sys.types only table
            // types, whereas SQL Server's views also list the tables and other objects and the
            // built-in types.
            Exec("CREATE TABLE IF NOT EXISTS sysobjects (name TEXT, type TEXT);" +
                 "CREATE TABLE IF NOT EXISTS sys.types (name TEXT, is_table_type INTEGER);" +
                 "CREATE TABLE IF NOT EXISTS rpc_calls (call_id INTEGER, procedure TEXT, parameter TEXT, row_number INTEGER, value TEXT)");

            EnvChange(w, 1, Unicode(database));
            EnvChange(w, 7, Collation);
            EnvChange(w, 4, Unicode(packetSize.ToString()));
            byte[] name = Unicode("SqlServerStub");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
            w.Write(name);
            w.Write(new byte[] { 16, 0, 0, 0 });
            Done(w, DONE, 0, 0, 0);
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] value)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + value.Length));
            w.Write(type);
            w.Write((byte)(type == 7 ? value.Length : value.Length / 2));
            w.Write(value);
            w.Write((byte)0);
        }

        void Batch(Reader r, BinaryWriter w)
        {
            r.SkipAllHeaders();
            string sql = r.String((r.Length - r.Position) / 2);
            Console.WriteLine("batch: " + OneLine(sql));
            Execute(w, sql, new List<(string, object)>(), DONE);
        }

        void Rpc(Reader r, BinaryWriter w)
        {
            r.SkipAllHeaders();
            int nameLength = r.UInt16();
            string name = nameLength == 0xFFFF ? (r.UInt16() == 10 ? "sp_executesql" : "sp_unknown") : r.String(nameLength);
            r.UInt16();
            var parameters = new List<(string, object)>();
            while (r.Position < r.Length)
            {
                string parameter = r.BVarChar();
                r.Byte();
                parameters.Add((parameter, r.TypedValue()));
            }
            Console.WriteLine($"rpc: {name} " + string.Join(", ", parameters.Select(p => p.Item1 + "=" + OneLine(Json(p.Item2)))));
            if (name == "sp_executesql")
            {
                // The declaration string in the second parameter is skipped unchecked, whereas SQL
                // Server validates the values against it.
                Execute(w, (string)parameters[0].Item2, parameters.Skip(2).ToList(), DONEINPROC);
                Done(w, DONEPROC, 0, 0, 0);
                return;
            }
            string procedure = Regex.Replace(name, @"[\[\]]", "").Split('.').Last();
            if (Scalar("SELECT COUNT(*) FROM sysobjects WHERE type = 'P' AND name = $name COLLATE NOCASE", ("$name", procedure)) == 0)
            {
                Error(w, new TdsError(2812, $"Could not find stored procedure '{name}'."));
                Done(w, DONEPROC, 0x02, 0, 0);
                return;
            }
            long call = Scalar("SELECT IFNULL(MAX(call_id), 0) + 1 FROM rpc_calls");
            Record(call, procedure, null, null, null);
            foreach (var (parameter, value) in parameters)
            {
                if (value is List<object[]> rows)
                {
                    for (int i = 0; i < rows.Count; i++) Record(call, procedure, parameter, i + 1, Json(rows[i]));
                }
                else
                {
                    Record(call, procedure, parameter, null, value is null ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            // The return status is always 0 and no output parameter values are sent, whereas SQL
            // Server returns the procedure's own return value and output parameters.
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, DONEPROC, 0, 0, 0);
        }

        void Record(long call, string procedure, string parameter, int? row, string value)
        {
            Exec("INSERT INTO rpc_calls (call_id, procedure, parameter, row_number, value) VALUES ($call, $procedure, $parameter, $row, $value)",
                ("$call", call), ("$procedure", procedure), ("$parameter", parameter), ("$row", row), ("$value", value));
        }

        /// <summary>
        /// Runs the SQL on SQLite and writes each result set, or the error, as TDS tokens.
        /// </summary>
        void Execute(BinaryWriter w, string sql, List<(string, object)> parameters, byte doneToken)
        {
            var result = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            try
            {
                using var command = db.CreateCommand();
                // SQL Server's SELECT TOP n is SQLite's LIMIT n.
                Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Only a leading SELECT TOP with a bare number is rewritten; TOP (n), TOP ...
                // PERCENT or TOP inside a subquery reaches SQLite unchanged, whereas SQL Server
                // accepts all of them.
                command.CommandText = top.Success ? "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value : sql;
                foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0) ResultSet(result, reader, doneToken);
                } while (reader.NextResult());
                Done(result, doneToken, 0x10, 0, Math.Max(reader.RecordsAffected, 0));
            }
            catch (SqliteException e) when (Regex.IsMatch(e.Message, "syntax error|unrecognized token|incomplete input"))
            {
                // A batch SQLite can't parse ends with a success DONE, so even SQL that is not
                // valid T-SQL gets no error here, unlike SQL Server, which reports a syntax error
                // such as 102.
                result = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                KeepTSql(sql);
                Done(result, doneToken, 0, 0, 0);
            }
            catch (Exception e) when (e is SqliteException || e is InvalidOperationException)
            {
                result = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                Error(result, new TdsError(50000, e is SqliteException s ? s.Message.Replace("SQLite Error " + s.SqliteErrorCode + ": ", "") : e.Message));
                Done(result, doneToken, 0x02, 0, 0);
            }
            w.Write(((MemoryStream)result.BaseStream).ToArray());
        }

        /// <summary>
        /// T-SQL is not run: a CREATE PROCEDURE or CREATE TYPE ... AS TABLE registers its name.
        /// </summary>
        void KeepTSql(string sql)
        {
            Match procedure = Regex.Match(sql, @"^\s*CREATE\s+PROC(EDURE)?\s+([\[\]\w\.]+)", RegexOptions.IgnoreCase);
            Match type = Regex.Match(sql, @"^\s*CREATE\s+TYPE\s+([\[\]\w\.]+)\s+AS\s+TABLE", RegexOptions.IgnoreCase);
            if (procedure.Success)
            {
                Exec("INSERT INTO sysobjects (name, type) VALUES ($name, 'P')", ("$name", Regex.Replace(procedure.Groups[2].Value, @"[\[\]]", "").Split('.').Last()));
            }
            else if (type.Success)
            {
                Exec("INSERT INTO sys.types (name, is_table_type) VALUES ($name, 1)", ("$name", Regex.Replace(type.Groups[1].Value, @"[\[\]]", "").Split('.').Last()));
            }
            Console.WriteLine("  kept unrun (T-SQL)" + (procedure.Success || type.Success ? ", name registered" : ""));
        }

        static void ResultSet(BinaryWriter w, SqliteDataReader reader, byte doneToken)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            // 'I' bigint, 'F' float, 'S' nvarchar(max), from the values SQLite gives back.
            var kinds = new char[reader.FieldCount];
            for (int c = 0; c < kinds.Length; c++)
            {
                var values = rows.Select(row => row[c]).Where(v => v is not DBNull).ToList();
                // Column types come from the values, not from declared types: COUNT(*), an int in
                // SQL Server, arrives as bigint, dates that SQLite keeps as text arrive as
                // nvarchar, and a column with no rows or only nulls is nvarchar(max).
                kinds[c] = values.Count > 0 && values.All(v => v is long) ? 'I'
                    : values.Count > 0 && values.All(v => v is long || v is double) ? 'F' : 'S';
            }
            w.Write((byte)0x81);
            w.Write((ushort)kinds.Length);
            for (int c = 0; c < kinds.Length; c++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                if (kinds[c] == 'I') w.Write(new byte[] { 0x26, 8 });
                else if (kinds[c] == 'F') w.Write(new byte[] { 0x6D, 8 });
                else { w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); w.Write(Collation); }
                BVarChar(w, reader.GetName(c));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < kinds.Length; c++)
                {
                    object v = row[c];
                    if (kinds[c] == 'S')
                    {
                        if (v is DBNull) { w.Write(ulong.MaxValue); continue; }
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        w.Write((ulong)text.Length);
                        if (text.Length > 0) { w.Write(text.Length); w.Write(text); }
                        w.Write(0);
                    }
                    else if (v is DBNull) w.Write((byte)0);
                    else { w.Write((byte)8); if (kinds[c] == 'I') w.Write((long)v); else w.Write(Convert.ToDouble(v)); }
                }
            }
            Done(w, doneToken, 0x11, 0xC1, rows.Count);
        }

        static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        static void Error(BinaryWriter w, TdsError e)
        {
            Console.WriteLine("  error: " + e.Message);
            byte[] message = Unicode(e.Message), server = Unicode("SqlServerStub");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
            w.Write(e.Number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(message.Length / 2));
            w.Write(message);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Unicode(s));
        }

        void Exec(string sql, params (string, object)[] parameters)
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            command.ExecuteNonQuery();
        }

        long Scalar(string sql, params (string, object)[] parameters)
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
            return (long)command.ExecuteScalar();
        }

        static byte[] Unicode(string s) => Encoding.Unicode.GetBytes(s);

        static string OneLine(string s)
        {
            s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
            return s.Length > 100 ? s.Substring(0, 100) + "..." : s;
        }

        static string Json(object value) => JsonSerializer.Serialize(value, new JsonSerializerOptions { Converters = { new DateTimeText() } });

        class DateTimeText : System.Text.Json.Serialization.JsonConverter<DateTime>
        {
            public override DateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => throw new NotSupportedException();
            public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }

    /// <summary>
    /// Reads the client's TDS values: the types System.Data.SqlClient sends for the program's parameters.
    /// </summary>
    class Reader
    {
        readonly byte[] data;
        public int Position;
        public int Length => data.Length;

        public Reader(byte[] data) { this.data = data; }

        public byte Byte() => data[Position++];
        public ushort UInt16() { Position += 2; return BitConverter.ToUInt16(data, Position - 2); }
        public int Int32() { Position += 4; return BitConverter.ToInt32(data, Position - 4); }
        public ushort UInt16At(int at) => BitConverter.ToUInt16(data, at);
        public int Int32At(int at) => BitConverter.ToInt32(data, at);
        public string StringAt(int at, int chars) => Encoding.Unicode.GetString(data, at, chars * 2);
        public string String(int chars) { Position += chars * 2; return StringAt(Position - chars * 2, chars); }
        public string BVarChar() => String(Byte());
        public byte[] Bytes(int count) { Position += count; return data[(Position - count)..Position]; }
        public void SkipAllHeaders() => Position += Int32At(Position);

        class TypeInfo
        {
            public byte Type;
            public int Size;
            public bool Default;
            public List<TypeInfo> Columns;
        }

        public object TypedValue() => Value(ReadType());

        TypeInfo ReadType()
        {
            var t = new TypeInfo { Type = Byte() };
            switch (t.Type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x2A: t.Size = Byte(); break; // datetime2 (0x2A): its scale
                case 0xE7: t.Size = UInt16(); Position += 5; break;
                case 0xF3:
                    BVarChar(); BVarChar(); BVarChar();
                    t.Columns = new List<TypeInfo>();
                    int count = UInt16();
                    for (int i = 0; count != 0xFFFF && i < count; i++)
                    {
                        Position += 4;
                        ushort flags = UInt16();
                        TypeInfo column = ReadType();
                        column.Default = (flags & 0x0200) != 0;
                        t.Columns.Add(column);
                        BVarChar();
                    }
                    for (byte token = Byte(); token != 0; token = Byte())
                    {
                        int entries = UInt16();
                        Position += entries * (token == 0x10 ? 3 : 2);
                    }
                    break;
                // Parameter types not listed here, such as decimal, uniqueidentifier or varbinary,
                // are refused with error 50000, whereas SQL Server accepts them.
                default: throw new TdsError(50000, $"type 0x{t.Type:X2} is not read by this stand-in");
            }
            return t;
        }

        /// <summary>
        /// nvarchar (max too), int and bigint, float, bit, datetime2 (a DataTable's DateTime column), and a
        /// table-valued parameter's rows.
        /// </summary>
        object Value(TypeInfo t)
        {
            if (t.Type == 0xF3)
            {
                var rows = new List<object[]>();
                while (Byte() == 0x01)
                {
                    rows.Add(t.Columns.Select(c => c.Default ? null : Value(c)).ToArray());
                }
                return rows;
            }
            if (t.Type == 0xE7)
            {
                if (t.Size != 0xFFFF)
                {
                    int length = UInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(Bytes(length));
                }
                if (BitConverter.ToUInt64(Bytes(8)) == ulong.MaxValue) return null;
                var all = new MemoryStream();
                for (int chunk = Int32(); chunk != 0; chunk = Int32()) all.Write(Bytes(chunk));
                return Encoding.Unicode.GetString(all.ToArray());
            }
            int size = Byte();
            if (size == 0) return null;
            byte[] v = Bytes(size);
            switch (t.Type)
            {
                case 0x26: return size == 4 ? BitConverter.ToInt32(v) : BitConverter.ToInt64(v);
                case 0x68: return v[0] != 0;
                case 0x6D: return BitConverter.ToDouble(v);
                default:
                    // datetime2: the time in units of 10^-scale seconds, then the days since 0001-01-01.
                    var time = new byte[8];
                    Array.Copy(v, time, size - 3);
                    return new DateTime(1, 1, 1).AddDays(v[size - 3] | v[size - 2] << 8 | v[size - 1] << 16)
                        .AddTicks(BitConverter.ToInt64(time) * (long)Math.Pow(10, 7 - t.Size));
            }
        }
    }
}
