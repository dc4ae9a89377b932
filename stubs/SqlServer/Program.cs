// SQL Server stand-in for RouterServices. It is not SQL Server: it speaks just enough TDS 7.4 for
// System.Data.SqlClient (prelogin without encryption, any login, SQL batches, RPC calls of sp_executesql
// and of the procedures kept in procs/, transactions, attention) and runs the statements on one SQLite
// database that holds the tables of both databases, built fresh at each start from schema.sql and seed.sql.
// Usage: SqlServer [port] [extra.sql ...]   (port 1433 unless given; extra files run after the seed)
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

int port = args.Where(a => a.All(char.IsDigit)).Select(int.Parse).DefaultIfEmpty(1433).First();
using SqliteConnection keeper = Database.Open();
foreach (string file in new[] { "schema.sql", "seed.sql" }.Select(Database.File).Concat(args.Where(a => a.EndsWith(".sql"))))
{
    using SqliteCommand command = new(File.ReadAllText(file), keeper);
    command.ExecuteNonQuery();
}

TcpListener listener = new(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Session(client).Serve());
}

/// <summary>The one SQLite database, shared in memory by every session's connection.</summary>
static class Database
{
    public static string File(string name) => Path.Combine(AppContext.BaseDirectory, name);

    public static SqliteConnection Open()
    {
        SqliteConnection connection = new("Data Source=RouterServicesStandIn;Mode=Memory;Cache=Shared");
        connection.Open();
        // Returns local time as text, whereas SQL Server's GETDATE returns a datetime value.
        connection.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        connection.CreateFunction("NEWID", () => Guid.NewGuid().ToString());
        return connection;
    }

    /// <summary>Drops the T-SQL database and schema prefixes, which SQLite does not know.</summary>
    public static string Translate(string sql) => Regex.Replace(sql, @"(\[\w+\]\.)?\[dbo\]\.", string.Empty);
}

/// <summary>One client connection: reads TDS messages and answers each with a tabular result.</summary>
sealed class Session(TcpClient client)
{
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20, PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly NetworkStream stream = client.GetStream();
    readonly SqliteConnection db = Database.Open();
    SqliteTransaction? transaction;
    long transactionId;

    public void Serve()
    {
        using (client)
        using (db)
        {
            try
            {
                while (Receive() is (byte type, Reader message))
                {
                    Writer answer = new();
                    try
                    {
                        Answer(type, message, answer);
                    }
                    catch (Exception ex) when (ex is not IOException)
                    {
                        Console.WriteLine($"  error: {ex.Message}");
                        answer = new Writer();
                        answer.Token(0xAA, e =>
                        {
                            // Every failure becomes error 50000, state 1, severity 16 with the
                            // SQLite message, unlike SQL Server, which gives each error its own
                            // number and severity.
                            e.U32(50000); e.Byte(1); e.Byte(16);
                            e.U16(ex.Message.Length); e.Bytes(Encoding.Unicode.GetBytes(ex.Message));
                            e.BVarchar("RouterServicesStandIn"); e.BVarchar(string.Empty); e.U32(1);
                        });
                        answer.Done(type == 0x03 ? DoneProc : Done, DoneError, 0);
                    }

                    Send(answer.ToArray());
                }
            }
            catch (IOException)
            {
            }
        }
    }

    void Answer(byte type, Reader message, Writer answer)
    {
        switch (type)
        {
            case 0x12: // PRELOGIN: version, no encryption, no instance, thread id, no MARS.
                answer.Bytes(new byte[] { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 4, 0x04, 0, 38, 0, 1, 0xFF });
                answer.Bytes(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0, 0, 0, 0, 0x00 });
                break;
            // Credentials are never read and every login succeeds, unlike SQL Server, which
            // rejects a login it cannot verify.
            case 0x10: // LOGIN7: any login is accepted.
                answer.Token(0xE3, e => { e.Byte(1); e.BVarchar("master"); e.BVarchar("master"); });
                answer.Token(0xE3, e => { e.Byte(7); e.Byte(5); e.Bytes(Collation); e.Byte(0); });
                answer.Token(0xAD, e => { e.Byte(1); e.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); e.BVarchar("RouterServicesStandIn"); e.Bytes(new byte[] { 16, 0, 0, 0 }); });
                answer.Token(0xE3, e => { e.Byte(4); e.BVarchar(PacketSize.ToString()); e.BVarchar(PacketSize.ToString()); });
                answer.Done(Done, 0, 0);
                break;
            case 0x01: // SQL batch
                message.SkipHeaders();
                Execute(message.Text(), new Dictionary<string, object?>(), answer, proc: false);
                break;
            case 0x03: // RPC
                message.SkipHeaders();
                Call(message, answer);
                break;
            case 0x0E: // transaction manager request
                message.SkipHeaders();
                Transact(message.U16(), answer);
                break;
            // Only acknowledged. Statements here run to completion before the next message is
            // read, so nothing is cancelled, unlike SQL Server, which stops the running request.
            case 0x06: // attention
                answer.Done(Done, DoneAttention, 0);
                break;
            default:
                throw new NotSupportedException($"TDS message type 0x{type:X2} is not supported by this stand-in.");
        }
    }

    /// <summary>Runs sp_executesql (procedure id 10) or a procedure of procs/ with the call's parameters.</summary>
    void Call(Reader message, Writer answer)
    {
        int nameLength = message.U16();
        // A call by any procedure id other than 10 becomes "?" and then fails as an unknown
        // procedure, unlike SQL Server, which also serves its other numbered system procedures
        // such as sp_prepare.
        string name = nameLength == 0xFFFF ? (message.U16() == 10 ? "sp_executesql" : "?") : message.Chars(nameLength);
        message.U16();
        string? statement = null;
        Dictionary<string, object?> parameters = new();
        while (!message.End)
        {
            string parameter = message.Chars(message.Byte());
            bool isDefault = (message.Byte() & 0x02) != 0;
            object? value = message.Value();
            if (parameter.Length > 0)
            {
                parameters[parameter] = isDefault ? null : value;
            }
            else
            {
                statement ??= (string?)value;
            }
        }

        if (name == "sp_executesql")
        {
            Execute(statement!, parameters, answer, proc: true);
            return;
        }

        string path = Database.File(Path.Combine("procs", name + ".sql"));
        if (!File.Exists(path))
        {
            throw new NotSupportedException($"Could not find stored procedure '{name}'.");
        }

        Console.WriteLine($"exec {name}");
        Execute(File.ReadAllText(path), parameters, answer, proc: true, echo: false);
    }

    void Execute(string sql, Dictionary<string, object?> parameters, Writer answer, bool proc, bool echo = true)
    {
        if (echo)
        {
            Console.WriteLine(Regex.Replace(sql, @"\s+", " ").Trim());
        }

        using SqliteCommand command = new(Database.Translate(sql), db, transaction);
        foreach ((string name, object? value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        using SqliteDataReader reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0)
            {
                continue;
            }

            answer.Byte(0x81);
            answer.U16(reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Each column is described as nvarchar of up to 8000 bytes whatever its real type,
                // and each value is sent as invariant-culture text cut at 8000 bytes, unlike SQL
                // Server, which sends each column's own type and full values.
                answer.U32(0); answer.U16(0x0001); answer.Byte(0xE7); answer.U16(8000); answer.Bytes(Collation);
                answer.BVarchar(reader.GetName(i));
            }

            long rows = 0;
            for (; reader.Read(); rows++)
            {
                answer.Byte(0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        answer.U16(0xFFFF);
                        continue;
                    }

                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)!);
                    answer.U16(Math.Min(text.Length, 8000));
                    answer.Bytes(text.Take(8000).ToArray());
                }
            }

            answer.Done(proc ? DoneInProc : Done, DoneMore | DoneCount, rows);
        }
        while (reader.NextResult());

        answer.Done(proc ? DoneProc : Done, reader.RecordsAffected >= 0 ? DoneCount : 0, Math.Max(reader.RecordsAffected, 0));
    }

    /// <summary>Begin (5), commit (7) and rollback (8) on this session's SQLite connection.</summary>
    void Transact(int request, Writer answer)
    {
        byte[] descriptor = BitConverter.GetBytes(request == 5 ? ++transactionId : transactionId);
        switch (request)
        {
            case 5:
                Console.WriteLine("begin transaction");
                transaction = db.BeginTransaction();
                answer.Token(0xE3, e => { e.Byte(8); e.Byte(8); e.Bytes(descriptor); e.Byte(0); });
                break;
            case 7:
            case 8:
                Console.WriteLine(request == 7 ? "commit" : "rollback");
                if (request == 7) { transaction?.Commit(); } else { transaction?.Rollback(); }
                transaction?.Dispose();
                transaction = null;
                answer.Token(0xE3, e => { e.Byte((byte)(request == 7 ? 9 : 10)); e.Byte(0); e.Byte(8); e.Bytes(descriptor); });
                break;
            default:
                throw new NotSupportedException($"Transaction request {request} is not supported by this stand-in.");
        }

        answer.Done(Done, 0, 0);
    }

    (byte, Reader)? Receive()
    {
        MemoryStream payload = new();
        byte[] header = new byte[8];
        while (true)
        {
            if (!Fill(header))
            {
                return null;
            }

            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!Fill(body))
            {
                return null;
            }

            payload.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], new Reader(payload.ToArray()));
            }
        }
    }

    bool Fill(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
            {
                return false;
            }
        }

        return true;
    }

    void Send(byte[] data)
    {
        byte packetId = 1;
        for (int offset = 0; offset < data.Length || offset == 0; offset += PacketSize - 8)
        {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + length >= data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
            stream.Write(data, offset, length);
            if (last)
            {
                break;
            }
        }
    }
}

/// <summary>Reads a client message: little-endian numbers, UCS-2 text and typed parameter values.</summary>
sealed class Reader(byte[] data)
{
    int position;

    public bool End => position >= data.Length;

    public byte Byte() => data[position++];

    public int U16() => Byte() | (Byte() << 8);

    public uint U32() => (uint)(U16() | (U16() << 16));

    public ulong U64() => U32() | ((ulong)U32() << 32);

    public byte[] Take(int count)
    {
        byte[] bytes = data[position..(position + count)];
        position += count;
        return bytes;
    }

    public string Chars(int count) => Encoding.Unicode.GetString(Take(count * 2));

    public string Text() => Encoding.Unicode.GetString(Take(data.Length - position));

    /// <summary>Skips ALL_HEADERS, whose first DWORD is its own total length.</summary>
    public void SkipHeaders() => position += (int)BitConverter.ToUInt32(data, position);

    /// <summary>Reads TYPE_INFO and the value of one RPC parameter; NULL comes back as null.</summary>
    public object? Value()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x24: // uniqueidentifier
            case 0x26: // int
            case 0x68: // bit
            case 0x6D: // float
            case 0x6F: // datetime
            {
                Byte();
                int length = Byte();
                if (length == 0)
                {
                    return null;
                }

                byte[] b = Take(length);
                return type switch
                {
                    0x24 => new Guid(b).ToString(),
                    0x26 => length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                    0x68 => b[0] != 0 ? 1 : 0,
                    0x6D => length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                    _ => Date(new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks(BitConverter.ToUInt32(b, 4) * TimeSpan.TicksPerSecond / 300)),
                };
            }

            case 0x6A: // decimal
            case 0x6C: // numeric
            {
                Byte(); Byte();
                byte scale = Byte();
                int length = Byte();
                if (length == 0)
                {
                    return null;
                }

                bool positive = Byte() == 1;
                byte[] magnitude = new byte[16];
                Take(length - 1).CopyTo(magnitude, 0);
                return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, scale);
            }

            case 0x2A: // datetime2
            {
                int scale = Byte();
                int length = Byte();
                if (length == 0)
                {
                    return null;
                }

                byte[] b = Take(length);
                long time = 0;
                for (int i = length - 4; i >= 0; i--)
                {
                    time = (time << 8) | b[i];
                }

                int days = b[length - 3] | (b[length - 2] << 8) | (b[length - 1] << 16);
                return Date(DateTime.MinValue.AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - scale)));
            }

            case 0xE7: // nvarchar
            case 0xEF: // nchar
            case 0xA7: // varchar
            case 0xAF: // char
            {
                int maxLength = U16();
                Take(5);
                byte[]? bytes;
                if (maxLength == 0xFFFF)
                {
                    bytes = null;
                    if (U64() != ulong.MaxValue)
                    {
                        MemoryStream chunks = new();
                        for (uint chunk; (chunk = U32()) != 0;)
                        {
                            chunks.Write(Take((int)chunk));
                        }

                        bytes = chunks.ToArray();
                    }
                }
                else
                {
                    int length = U16();
                    bytes = length == 0xFFFF ? null : Take(length);
                }

                return bytes == null ? null : (type is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
            }

            default:
                throw new NotSupportedException($"TDS type 0x{type:X2} is not supported by this stand-in.");
        }
    }

    static string Date(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
}

/// <summary>Builds a server message: tokens in little-endian order.</summary>
sealed class Writer
{
    readonly MemoryStream buffer = new();

    public void Byte(byte value) => buffer.WriteByte(value);

    public void Bytes(byte[] value) => buffer.Write(value);

    public void U16(int value) => Bytes(BitConverter.GetBytes((ushort)value));

    public void U32(uint value) => Bytes(BitConverter.GetBytes(value));

    public void BVarchar(string value)
    {
        Byte((byte)value.Length);
        Bytes(Encoding.Unicode.GetBytes(value));
    }

    /// <summary>A token whose body starts with its USHORT length.</summary>
    public void Token(byte token, Action<Writer> body)
    {
        Writer inner = new();
        body(inner);
        byte[] bytes = inner.ToArray();
        Byte(token);
        U16(bytes.Length);
        Bytes(bytes);
    }

    public void Done(byte token, int status, long count)
    {
        Byte(token);
        U16(status);
        U16(0);
        Bytes(BitConverter.GetBytes(count));
    }

    public byte[] ToArray() => buffer.ToArray();
}
