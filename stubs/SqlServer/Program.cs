// SQL Server stand-in for ZenlaNor's start command and tests: not SQL Server. It listens on
// 127.0.0.1, speaks the part of TDS 7.4 that System.Data.SqlClient sends (prelogin, login7, SQL
// batches and sp_executesql) and runs the SQL on the SQLite file <folder>/<Database>.db, which is
// also attached as dbo. Given a login and password, any other login is refused.
// Usage: SqlServer <port> <folder> [<login> <password>]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

class Program
{
    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            var session = new TdsSession(listener.AcceptTcpClient(), args);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }
}

class TdsSession
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string[] args;
    SqliteConnection db;
    int packetSize = 4096;

    public TdsSession(TcpClient client, string[] args)
    {
        this.client = client;
        this.args = args;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var message = ReadMessage(out var type);
                var response = new MemoryStream();
                var w = new BinaryWriter(response);
                var open = true;
                if (type == 0x12)
                {
                    PreLogin(w);
                }
                else if (type == 0x10)
                {
                    open = Login(message, w);
                }
                else if (type == 0x01)
                {
                    var headers = BitConverter.ToInt32(message, 0);
                    Execute(w, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<(string, object)>(), false);
                }
                else if (type == 0x03)
                {
                    Rpc(message, w);
                }
                else if (type == 0x06)
                {
                    Done(w, 0xFD, 0x20, 0);
                }
                // Message types not handled above, such as transaction manager requests or bulk
                // load, get a reply with no tokens, where SQL Server would act on them.
                Send(response.ToArray());
                if (!open)
                {
                    return;
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
            client.Close();
        }
    }

    byte[] ReadMessage(out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            type = header[0];
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        }
        while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    void Send(byte[] payload)
    {
        var size = packetSize - 8;
        byte packetId = 1;
        var offset = 0;
        do
        {
            var length = Math.Min(size, payload.Length - offset);
            var last = offset + length == payload.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
            stream.Write(payload, offset, length);
            offset += length;
        }
        while (offset < payload.Length);
    }

    void PreLogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        var offset = options.Length * 5 + 1;
        for (var token = 0; token < options.Length; token++)
        {
            w.Write(new byte[] { (byte)token, (byte)(offset >> 8), (byte)offset, 0, (byte)options[token].Length });
            offset += options[token].Length;
        }
        w.Write((byte)0xFF);
        foreach (var option in options)
        {
            w.Write(option);
        }
    }

    bool Login(byte[] m, BinaryWriter w)
    {
        int Offset(int at) => BitConverter.ToUInt16(m, at);
        int Bytes(int at) => BitConverter.ToUInt16(m, at + 2) * 2;
        string Text(int at) => Encoding.Unicode.GetString(m, Offset(at), Bytes(at));
        var user = Text(40);
        var scrambled = m.Skip(Offset(44)).Take(Bytes(44)).Select(b => (byte)((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4)).ToArray();
        var password = Encoding.Unicode.GetString(scrambled);
        var database = Text(68);
        var file = Path.Combine(args[1], database + ".db");
        if (args.Length > 3 && (user != args[2] || password != args[3]))
        {
            Error(w, 18456, 14, "Login failed for user '" + user + "'.");
            Done(w, 0xFD, 0x02, 0);
            return false;
        }
        if (!File.Exists(file))
        {
            Error(w, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            Done(w, 0xFD, 0x02, 0);
            return false;
        }
        packetSize = BitConverter.ToInt32(m, 8);
        db = new SqliteConnection("Data Source=" + file);
        db.Open();
        using (var attach = new SqliteCommand("ATTACH DATABASE @file AS dbo", db))
        {
            attach.Parameters.AddWithValue("@file", file);
            attach.ExecuteNonQuery();
        }
        Token(w, 0xE3, new byte[] { 1 }.Concat(BVarChar(database)).Concat(BVarChar("master")).ToArray());
        Token(w, 0xE3, new byte[] { 7, 5 }.Concat(Collation).Concat(new byte[] { 0 }).ToArray());
        Token(w, 0xE3, new byte[] { 4 }.Concat(BVarChar(packetSize.ToString())).Concat(BVarChar("4096")).ToArray());
        Token(w, 0xAD, new byte[] { 1, 0x74, 0, 0, 4 }.Concat(BVarChar("SQL Server stand-in")).Concat(new byte[] { 15, 0, 0x07, 0xD0 }).ToArray());
        Done(w, 0xFD, 0, 0);
        return true;
    }

    void Rpc(byte[] m, BinaryWriter w)
    {
        var r = new BinaryReader(new MemoryStream(m));
        r.ReadBytes(r.ReadInt32() - 4);
        var nameLength = r.ReadUInt16();
        var procedure = nameLength == 0xFFFF ? r.ReadUInt16() == 10 ? "sp_executesql" : "" : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var parameters = new List<(string name, object value)>();
        while (r.BaseStream.Position < m.Length)
        {
            var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            parameters.Add((name, ReadValue(r)));
        }
        // Only sp_executesql runs; any other procedure, whether given by name or by ID, gets error
        // 2812, where SQL Server would run it.
        if (procedure != "sp_executesql")
        {
            Error(w, 2812, 16, "Could not find stored procedure '" + procedure + "'.");
            Done(w, 0xFE, 0x02, 0);
            return;
        }
        // The second parameter, the declaration list, is skipped, so values bind to SQLite by name
        // without the type checks or conversions that SQL Server makes from it.
        Execute(w, (string)parameters[0].value, parameters.Skip(2), true);
    }

    static object ReadValue(BinaryReader r)
    {
        var type = r.ReadByte();
        if (type == 0x26 || type == 0x6D || type == 0x6F)
        {
            r.ReadByte();
            var bytes = r.ReadBytes(r.ReadByte());
            if (bytes.Length == 0)
            {
                return DBNull.Value;
            }
            if (type == 0x26)
            {
                return bytes.Length == 8 ? BitConverter.ToInt64(bytes) : bytes.Length == 4 ? BitConverter.ToInt32(bytes) : bytes.Length == 2 ? BitConverter.ToInt16(bytes) : bytes[0];
            }
            if (type == 0x6D)
            {
                return bytes.Length == 8 ? BitConverter.ToDouble(bytes) : BitConverter.ToSingle(bytes);
            }
            // datetime: days since 1900 and three-hundredths of a second
            var date = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0);
            return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
        if (type == 0xE7)
        {
            var maxLength = r.ReadUInt16();
            r.ReadBytes(5);
            var data = maxLength == 0xFFFF ? ReadPlp(r) : ReadShortLength(r);
            return data == null ? DBNull.Value : Encoding.Unicode.GetString(data);
        }
        // Other parameter types, such as decimal, bit or varbinary, throw here; Run catches only
        // IOException, so the exception goes unhandled on the session thread, which in .NET ends
        // the whole process, where SQL Server would reply with an error.
        throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported");
    }

    static byte[] ReadShortLength(BinaryReader r)
    {
        var length = r.ReadUInt16();
        return length == 0xFFFF ? null : r.ReadBytes(length);
    }

    static byte[] ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue)
        {
            return null;
        }
        var data = new MemoryStream();
        for (var chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
        {
            data.Write(r.ReadBytes(chunk));
        }
        return data.ToArray();
    }

    /// <summary>
    /// Runs the SQL and writes each result set, then the DONE tokens that carry the rows affected,
    /// or the SQLite error as an error token.
    /// </summary>
    void Execute(BinaryWriter w, string sql, IEnumerable<(string name, object value)> parameters, bool rpc)
    {
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        var affected = -1;
        var failed = false;
        try
        {
            using var command = new SqliteCommand(sql, db);
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.name, parameter.value);
            }
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                {
                    Done(w, done, 0x11, ResultSet(w, reader));
                }
            }
            while (reader.NextResult());
            affected = reader.RecordsAffected;
        }
        catch (SqliteException e)
        {
            // Every SQLite error goes out as number 50000 with severity 16, so a caller that
            // branches on SqlException.Number, as for a duplicate key, sees only 50000.
            Error(w, 50000, 16, e.Message);
            failed = true;
        }
        if (rpc)
        {
            if (affected >= 0)
            {
                Done(w, 0xFF, 0x11, affected);
            }
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, 0xFE, failed ? 0x02 : 0, 0);
        }
        else
        {
            Done(w, 0xFD, failed ? 0x02 : affected >= 0 ? 0x10 : 0, Math.Max(affected, 0));
        }
    }

    /// <summary>
    /// Integers go out as bigint, reals as float, blobs as varbinary(max) and the rest as
    /// nvarchar(max), each column by the values it holds.
    /// </summary>
    static long ResultSet(BinaryWriter w, SqliteDataReader reader)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        var types = new Type[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var values = rows.Select(row => row[i]).Where(value => value != DBNull.Value).ToList();
            types[i] = values.Count == 0 ? typeof(string) : values.All(value => value is long) ? typeof(long) : values.All(value => value is long || value is double) ? typeof(double) : values.All(value => value is byte[]) ? typeof(byte[]) : typeof(string);
            w.Write(0);
            w.Write((ushort)1);
            if (types[i] == typeof(long) || types[i] == typeof(double))
            {
                // Integer columns always go out as bigint, so SqlClient returns long from
                // GetValue, and GetInt32 throws InvalidCastException on a column that SQL Server
                // would type as int.
                w.Write(new byte[] { types[i] == typeof(long) ? (byte)0x26 : (byte)0x6D, 8 });
            }
            else
            {
                // Text of any kind, dates included, goes out as nvarchar(max), so SqlClient's
                // GetDateTime on such a column throws InvalidCastException, where SQL Server would
                // send datetime.
                w.Write(new byte[] { types[i] == typeof(string) ? (byte)0xE7 : (byte)0xA5, 0xFF, 0xFF });
                if (types[i] == typeof(string))
                {
                    w.Write(Collation);
                }
            }
            w.Write(BVarChar(reader.GetName(i)));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < row.Length; i++)
            {
                WriteValue(w, types[i], row[i]);
            }
        }
        return rows.Count;
    }

    static void WriteValue(BinaryWriter w, Type type, object value)
    {
        if (type == typeof(long) || type == typeof(double))
        {
            w.Write((byte)(value == DBNull.Value ? 0 : 8));
            if (value != DBNull.Value)
            {
                w.Write(type == typeof(long) ? BitConverter.GetBytes((long)value) : BitConverter.GetBytes(Convert.ToDouble(value)));
            }
            return;
        }
        if (value == DBNull.Value)
        {
            w.Write(ulong.MaxValue);
            return;
        }
        var data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
        w.Write((ulong)data.Length);
        if (data.Length > 0)
        {
            w.Write(data.Length);
            w.Write(data);
        }
        w.Write(0);
    }

    static byte[] BVarChar(string text)
    {
        return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
    }

    static void Token(BinaryWriter w, byte token, byte[] body)
    {
        w.Write(token);
        w.Write((ushort)body.Length);
        w.Write(body);
    }

    static void Done(BinaryWriter w, byte token, int status, long rows)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(rows);
    }

    static void Error(BinaryWriter w, int number, byte severity, string message)
    {
        var body = new MemoryStream();
        var b = new BinaryWriter(body);
        b.Write(number);
        b.Write((byte)1);
        b.Write(severity);
        b.Write((ushort)message.Length);
        b.Write(Encoding.Unicode.GetBytes(message));
        b.Write(BVarChar("stand-in"));
        b.Write(BVarChar(""));
        b.Write(0);
        Token(w, 0xAA, body.ToArray());
    }
}
