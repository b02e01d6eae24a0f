// Stand-in for SQL Server, which these machines lack: a TDS endpoint on 127.0.0.1 (port from the
// TDS_PORT environment variable) that hands each statement to PostgreSQL (connection string from
// TDS_PG) through Npgsql. It speaks only what SqlClient and LINQ to SQL need here: PRELOGIN without
// encryption, LOGIN7 answered as SQL Server 2008, SQL batches, RPC sp_executesql, results typed from
// the PostgreSQL result types, and PostgreSQL errors as ERROR tokens. Each SQL Server database is a
// PostgreSQL schema of the same name.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

var port = int.Parse(Environment.GetEnvironmentVariable("TDS_PORT") ?? "14330");
var pg = Environment.GetEnvironmentVariable("TDS_PG") ?? "Host=127.0.0.1;Username=postgres;Database=zenbevel";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"TDS endpoint listening on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, pg).Run());
}

class TdsSession(TcpClient client, string pgConnectionString)
{
    const byte ColumnsToken = 0x81, RowToken = 0xD1, DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly NetworkStream stream = client.GetStream();
    NpgsqlConnection? pg;
    int packetSize = 4096;

    public void Run()
    {
        try
        {
            using (client)
            using (pg = new NpgsqlConnection(pgConnectionString))
            {
                while (true)
                {
                    var (type, message) = ReadMessage();
                    if (type < 0) return;
                    switch (type)
                    {
                        case 0x12: Send(PreLoginResponse()); break;
                        case 0x10: Send(Login(message)); break;
                        case 0x01: Send(Batch(message)); break;
                        case 0x03: Send(Rpc(message)); break;
                        // Attention gets an immediate DONE with the attention flag set. Each batch
                        // runs to completion before the next message is read, so nothing is
                        // cancelled, unlike SQL Server, which stops the running batch.
                        case 0x06: Send(Done(DoneToken, 0x20, 0)); break;
                        default: Send(Done(DoneToken, 0, 0)); break;
                    }
                }
            }
        }
        catch (IOException) { }
    }

    (int, byte[]) ReadMessage()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header)) return (-1, Array.Empty<byte>());
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(body)) return (-1, Array.Empty<byte>());
            message.Write(body);
            if ((header[1] & 0x01) != 0) return (header[0], message.ToArray());
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        return true;
    }

    void Send(byte[] message)
    {
        var max = packetSize - 8;
        var id = 1;
        for (var offset = 0; offset == 0 || offset < message.Length; offset += max)
        {
            var length = Math.Min(max, message.Length - offset);
            var last = offset + length >= message.Length;
            var total = length + 8;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0, (byte)id++, 0 });
            stream.Write(message, offset, length);
        }
    }

    static byte[] PreLoginResponse()
    {
        // VERSION (10.0.1600), ENCRYPTION (not supported), INSTOPT, THREADID, MARS off.
        var options = new (byte Token, byte[] Data)[]
        {
            (0, new byte[] { 10, 0, 0x06, 0x40, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }),
            (3, new byte[] { 0, 0, 0, 0 }), (4, new byte[] { 0 }),
        };
        var result = new MemoryStream();
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            result.Write(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length });
            offset += data.Length;
        }
        result.WriteByte(0xFF);
        foreach (var (_, data) in options) result.Write(data);
        return result.ToArray();
    }

    byte[] Login(byte[] login)
    {
        var requested = BitConverter.ToInt32(login, 8);
        var w = new TokenWriter();
        // The database is always reported as master, whatever the login asked for, unlike SQL
        // Server, which switches to the requested database. Other databases are reached only
        // through three-part names.
        w.EnvChange(1, "master", "master");
        w.EnvChange(2, "us_english", "");
        w.EnvChange(4, requested.ToString(), packetSize.ToString());
        w.Byte(0xE3); w.UShort(3 + Collation.Length); w.Byte(7); w.Byte((byte)Collation.Length); w.Bytes(Collation); w.Byte(0);
        // LOGINACK: TDS 7.3B, SQL Server 2008 (10.0.1600).
        var name = "Microsoft SQL Server";
        w.Byte(0xAD); w.UShort(1 + 4 + 1 + name.Length * 2 + 4);
        w.Byte(1); w.Bytes(new byte[] { 0x73, 0x0B, 0x00, 0x03 }); w.BVarChar(name); w.Bytes(new byte[] { 10, 0, 0x06, 0x40 });
        w.Bytes(Done(DoneToken, 0, 0));
        if (requested >= 512) packetSize = requested;
        return w.ToArray();
    }

    byte[] Batch(byte[] message)
    {
        var start = BitConverter.ToInt32(message, 0);
        var sql = Encoding.Unicode.GetString(message, start, message.Length - start);
        return Execute(sql, new List<NpgsqlParameter>(), false);
    }

    byte[] Rpc(byte[] message)
    {
        var r = new Reader(message, BitConverter.ToInt32(message, 0));
        var nameLength = r.UShort();
        // The procedure name or ID is skipped, so every RPC runs as sp_executesql. The first
        // parameter is the statement, the second (the declarations) is dropped, and the rest bind
        // by name.
        if (nameLength == 0xFFFF) r.UShort(); else r.Skip(nameLength * 2);
        r.UShort();
        var values = new List<(string Name, object? Value)>();
        while (r.More) values.Add(r.Parameter());
        var sql = (string)values[0].Value!;
        var parameters = values.Skip(2).Select(p => ToNpgsql(p.Name, p.Value)).ToList();
        return Execute(sql, parameters, true);
    }

    static NpgsqlParameter ToNpgsql(string name, object? value)
    {
        var parameter = new NpgsqlParameter(name.TrimStart('@'), value ?? DBNull.Value);
        if (value is DateTime) parameter.NpgsqlDbType = NpgsqlDbType.Timestamp;
        else if (value is string || value == null) parameter.NpgsqlDbType = NpgsqlDbType.Text;
        return parameter;
    }

    byte[] Execute(string sql, List<NpgsqlParameter> parameters, bool rpc)
    {
        var w = new TokenWriter();
        try
        {
            if (pg!.State != System.Data.ConnectionState.Open) pg.Open();
            using var command = new NpgsqlCommand(Translate(sql), pg);
            command.Parameters.AddRange(parameters.ToArray());
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                var types = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).ToArray();
                w.Byte(ColumnsToken); w.UShort(types.Length);
                for (var i = 0; i < types.Length; i++)
                {
                    w.Bytes(new byte[] { 0, 0, 0, 0, 1, 0 });
                    w.TypeInfo(types[i]);
                    w.BVarChar(reader.GetName(i));
                }
                long rows = 0;
                while (reader.Read())
                {
                    w.Byte(RowToken);
                    for (var i = 0; i < types.Length; i++) w.Value(types[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
                    rows++;
                }
                w.Bytes(Done(rpc ? DoneInProcToken : DoneToken, 0x11, rows));
            } while (reader.NextResult());
            if (rpc)
            {
                w.Byte(0x79); w.Int(0);
                w.Bytes(Done(DoneProcToken, 0, 0));
            }
            else w.Bytes(Done(DoneToken, 0x10, reader.RecordsAffected < 0 ? 0 : reader.RecordsAffected));
        }
        catch (Exception e) when (e is PostgresException || e is NpgsqlException || e is InvalidCastException)
        {
            w = new TokenWriter();
            var text = e.Message;
            w.Byte(0xAA); w.UShort(4 + 1 + 1 + 2 + text.Length * 2 + 1 + 1 + 4);
            // Every PostgreSQL error goes out as number 50000, state 1, severity 16, unlike SQL
            // Server, which sends each error's own number. Only the message text carries the
            // PostgreSQL error.
            w.Int(50000); w.Byte(1); w.Byte(16);
            w.UShort(text.Length); w.Bytes(Encoding.Unicode.GetBytes(text));
            w.Byte(0); w.Byte(0); w.Int(1);
            w.Bytes(Done(rpc ? DoneProcToken : DoneToken, 0x02, 0));
        }
        return w.ToArray();
    }

    /// <summary>
    /// Rewrites the T-SQL that LINQ to SQL and the project write into PostgreSQL; all else stays.
    /// </summary>
    public static string Translate(string sql)
    {
        // A name like [db].[dbo].[table] becomes "db"."table", the schema named after the
        // database. Any other bracketed name only swaps its brackets for double quotes.
        sql = Regex.Replace(sql, @"\[(\w+)\]\.\[dbo\]\.\[(\w+)\]", "\"$1\".\"$2\"");
        sql = Regex.Replace(sql, @"\[([^\]]+)\]", "\"$1\"");
        int at;
        while ((at = sql.IndexOf("CONVERT(NVarChar(MAX),", StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var start = at + "CONVERT(NVarChar(MAX),".Length;
            var end = start;
            for (var depth = 0; depth > 0 || sql[end] != ')'; end++)
                depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
            sql = sql[..at] + "CAST(" + sql[start..end] + " AS text)" + sql[(end + 1)..];
        }
        // For example, SELECT TOP (1) * FROM t; becomes SELECT * FROM t LIMIT 1. Only a leading
        // TOP with a number in parentheses is rewritten.
        var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\((\d+)\)", RegexOptions.IgnoreCase);
        if (top.Success)
            sql = "SELECT" + sql[top.Length..].TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
        return sql;
    }

    static byte[] Done(byte token, int status, long rows)
    {
        var w = new TokenWriter();
        w.Byte(token); w.UShort(status); w.UShort(0xC1); w.Bytes(BitConverter.GetBytes(rows));
        return w.ToArray();
    }

    class TokenWriter
    {
        readonly MemoryStream buffer = new();
        public void Byte(byte b) => buffer.WriteByte(b);
        public void Bytes(byte[] b) => buffer.Write(b);
        public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));
        public void Int(int v) => Bytes(BitConverter.GetBytes(v));
        public byte[] ToArray() => buffer.ToArray();

        public void BVarChar(string s)
        {
            Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3); UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Byte(type); BVarChar(newValue); BVarChar(oldValue);
        }

        public void TypeInfo(Type type)
        {
            if (type == typeof(Guid)) Bytes(new byte[] { 0x24, 16 });
            else if (type == typeof(int) || type == typeof(short)) Bytes(new byte[] { 0x26, 4 });
            else if (type == typeof(long)) Bytes(new byte[] { 0x26, 8 });
            else if (type == typeof(bool)) Bytes(new byte[] { 0x68, 1 });
            else if (type == typeof(float)) Bytes(new byte[] { 0x6D, 4 });
            else if (type == typeof(double)) Bytes(new byte[] { 0x6D, 8 });
            else if (type == typeof(DateTime)) Bytes(new byte[] { 0x6F, 8 });
            else { Byte(0xE7); UShort(0xFFFF); Bytes(Collation); }
        }

        public void Value(Type type, object? value)
        {
            if (type == typeof(Guid)) Sized(value == null ? null : ((Guid)value).ToByteArray());
            else if (type == typeof(int) || type == typeof(short)) Sized(value == null ? null : BitConverter.GetBytes(Convert.ToInt32(value)));
            else if (type == typeof(long)) Sized(value == null ? null : BitConverter.GetBytes((long)value));
            else if (type == typeof(bool)) Sized(value == null ? null : new[] { (byte)((bool)value ? 1 : 0) });
            else if (type == typeof(float)) Sized(value == null ? null : BitConverter.GetBytes((float)value));
            else if (type == typeof(double)) Sized(value == null ? null : BitConverter.GetBytes((double)value));
            else if (type == typeof(DateTime)) Sized(value == null ? null : DateTimeBytes((DateTime)value));
            else if (value == null) Bytes(BitConverter.GetBytes(ulong.MaxValue));
            else
            {
                var text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
                Bytes(BitConverter.GetBytes((long)text.Length));
                if (text.Length > 0) { Int(text.Length); Bytes(text); }
                Int(0);
            }
        }

        void Sized(byte[]? data)
        {
            if (data == null) { Byte(0); return; }
            Byte((byte)data.Length); Bytes(data);
        }

        static byte[] DateTimeBytes(DateTime value)
        {
            var sinceEpoch = value - new DateTime(1900, 1, 1);
            var days = (int)Math.Floor(sinceEpoch.TotalDays);
            var ticks = (uint)Math.Round((sinceEpoch - TimeSpan.FromDays(days)).TotalMilliseconds * 0.3);
            return BitConverter.GetBytes(days).Concat(BitConverter.GetBytes(ticks)).ToArray();
        }
    }

    class Reader(byte[] data, int position)
    {
        public bool More => position < data.Length;
        public void Skip(int n) => position += n;
        public byte Byte() => data[position++];
        public ushort UShort() { position += 2; return BitConverter.ToUInt16(data, position - 2); }
        byte[] Take(int n) { position += n; return data[(position - n)..position]; }

        public (string, object?) Parameter()
        {
            var name = Encoding.Unicode.GetString(Take(Byte() * 2));
            Byte();
            var type = Byte();
            switch (type)
            {
                case 0xE7: case 0xEF:
                    var max = UShort(); Skip(5);
                    if (max != 0xFFFF)
                    {
                        var length = UShort();
                        return (name, length == 0xFFFF ? null : Encoding.Unicode.GetString(Take(length)));
                    }
                    var total = BitConverter.ToUInt64(Take(8));
                    if (total == ulong.MaxValue) return (name, null);
                    var text = new MemoryStream();
                    for (int chunk; (chunk = BitConverter.ToInt32(Take(4))) != 0;) text.Write(Take(chunk));
                    return (name, Encoding.Unicode.GetString(text.ToArray()));
                case 0x24: case 0x26: case 0x6F: case 0x68: case 0x6D:
                    Byte();
                    var size = Byte();
                    if (size == 0) return (name, null);
                    var bytes = Take(size);
                    return (name, type switch
                    {
                        0x24 => new Guid(bytes),
                        0x26 => size switch { 1 => (object)(int)bytes[0], 2 => (int)BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) },
                        0x68 => bytes[0] != 0,
                        0x6D => size == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes),
                        _ => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) / 0.3),
                    });
                default:
                    throw new IOException($"Unsupported parameter type 0x{type:X2}");
            }
        }
    }
}
