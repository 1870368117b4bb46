// Stand-in for SQL Server's network side: a small TDS 7.4 server on 127.0.0.1 that hands each statement, as
// written, to MariaDB through MySqlConnector, logged in with the user, password and database of the client's
// LOGIN7. Only what the programs need: PRELOGIN, LOGIN7, SQL batches, sp_executesql with NVARCHAR parameters.
// Usage: SqlServer [port, 1433] [MariaDB server, /run/mysqld/mysqld.sock]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySqlConnector;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string mariaDb = args.Length > 1 ? args[1] : "/run/mysqld/mysqld.sock";
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    client.NoDelay = true;
    new Thread(() => new Session(client.GetStream(), mariaDb).Run()) { IsBackground = true }.Start();
}

class Session(NetworkStream stream, string mariaDb)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    MySqlConnection db;
    bool reset;

    public void Run()
    {
        try
        {
            for (var message = Read(); message != null; message = Read())
            {
                var (type, data) = message.Value;
                if (reset)
                    db.ResetConnectionAsync().GetAwaiter().GetResult();
                // Only these four message types get a reply; any other, such as an attention or a
                // transaction-manager request, is read and dropped, where SQL Server would answer
                // it.
                if (type == 0x12)
                    Send(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
                else if (type == 0x10)
                    Login(data);
                else if (type == 0x01)
                    Execute(Encoding.Unicode.GetString(data[BitConverter.ToInt32(data, 0)..]), new(), false);
                else if (type == 0x03)
                    Rpc(data);
            }
        }
        catch (IOException) { }
        finally
        {
            db?.Dispose();
            stream.Dispose();
        }
    }

    (byte, byte[])? Read()
    {
        var data = new MemoryStream();
        var header = new byte[8];
        byte type = 0;
        for (bool first = true; first || (header[1] & 1) == 0; first = false)
        {
            if (stream.ReadAtLeast(header, 8, false) < 8)
                return null;
            if (first)
                (type, reset) = (header[0], (header[1] & 0x08) != 0);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            data.Write(body);
        }
        return (type, data.ToArray());
    }

    void Send(byte[] message)
    {
        byte id = 1;
        for (int at = 0; at < message.Length || at == 0; at += 4088)
        {
            int length = Math.Min(4088, message.Length - at);
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(at + length >= message.Length ? 1 : 0);
            (packet[2], packet[3], packet[6]) = ((byte)((length + 8) >> 8), (byte)(length + 8), id++);
            Array.Copy(message, at, packet, 8, length);
            stream.Write(packet);
        }
    }

    static string Field(byte[] data, int at) =>
        Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);

    void Login(byte[] data)
    {
        int offset = BitConverter.ToUInt16(data, 44), length = BitConverter.ToUInt16(data, 46) * 2;
        for (int i = offset; i < offset + length; i++)
        {
            int b = data[i] ^ 0xA5;
            data[i] = (byte)(b << 4 | b >> 4);
        }
        string user = Field(data, 40);
        var w = new BinaryWriter(new MemoryStream());
        try
        {
            var settings = new MySqlConnectionStringBuilder { Server = mariaDb, UserID = user, Password = Field(data, 44), Database = Field(data, 68) };
            db = new MySqlConnection(settings.ConnectionString);
            db.Open();
            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
            Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SqlServer stand-in"); t.Write(new byte[] { 15, 0, 7, 0xD0 }); });
            Done(w, 0xFD, 0, 0);
        }
        catch (MySqlException e)
        {
            Error(w, 18456, 14, "Login failed for user '" + user + "'. " + e.Message);
            Done(w, 0xFD, 2, 0);
        }
        Send(((MemoryStream)w.BaseStream).ToArray());
    }

    void Rpc(byte[] data)
    {
        int at = BitConverter.ToInt32(data, 0);
        if (BitConverter.ToUInt16(data, at) != 0xFFFF || BitConverter.ToUInt16(data, at + 2) != 10)
            throw new IOException("Only sp_executesql is supported.");
        at += 6;
        var values = new List<(string, object)>();
        while (at < data.Length)
        {
            string name = Encoding.Unicode.GetString(data, at + 1, data[at] * 2);
            at += 1 + data[at] * 2 + 1;
            if (data[at] != 0xE7)
                throw new IOException("Only NVARCHAR parameters are supported.");
            bool plp = BitConverter.ToUInt16(data, at + 1) == 0xFFFF;
            at += 8;
            if (plp)
            {
                var value = new MemoryStream();
                bool isNull = BitConverter.ToUInt64(data, at) == ulong.MaxValue;
                at += 8;
                for (int chunk = isNull ? 0 : BitConverter.ToInt32(data, at); chunk > 0; chunk = BitConverter.ToInt32(data, at))
                {
                    value.Write(data, at + 4, chunk);
                    at += 4 + chunk;
                }
                at += isNull ? 0 : 4;
                values.Add((name, isNull ? DBNull.Value : Encoding.Unicode.GetString(value.ToArray())));
            }
            else
            {
                int length = BitConverter.ToUInt16(data, at);
                values.Add((name, length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(data, at + 2, length)));
                at += 2 + (length == 0xFFFF ? 0 : length);
            }
        }
        // The second parameter, the parameter declarations, is skipped and every value is bound as
        // a string or DBNull, so unlike SQL Server's sp_executesql the declared types play no
        // part.
        Execute((string)values[0].Item2, values.GetRange(2, values.Count - 2), true);
    }

    void Execute(string sql, List<(string, object)> parameters, bool rpc)
    {
        var w = new BinaryWriter(new MemoryStream());
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            using var command = new MySqlCommand(sql, db);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            using var reader = command.ExecuteReader();
            bool results = false;
            for (bool more = true; more;)
            {
                long rows = -1;
                if (reader.FieldCount > 0)
                {
                    results = true;
                    rows = Rows(w, reader);
                }
                more = reader.NextResult();
                if (rows >= 0)
                    Done(w, done, (ushort)(more || rpc ? 0x11 : 0x10), rows);
            }
            if (!results)
                Done(w, done, (ushort)(rpc ? 0x11 : 0x10), Math.Max(0, reader.RecordsAffected));
            if (rpc)
                Done(w, 0xFE, 0, 0);
        }
        catch (MySqlException e)
        {
            w = new BinaryWriter(new MemoryStream());
            // The error number is MariaDB's own, so it will not match SQL Server's number for the
            // same failure.
            Error(w, e.Number, 16, e.Message);
            Done(w, rpc ? (byte)0xFE : (byte)0xFD, 2, 0);
        }
        Send(((MemoryStream)w.BaseStream).ToArray());
    }

    static long Rows(BinaryWriter w, MySqlDataReader reader)
    {
        var sizes = new int[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)sizes.Length);
        for (int i = 0; i < sizes.Length; i++)
        {
            Type type = reader.GetFieldType(i);
            // Integer and boolean columns go out as 4- or 8-byte integers and every other type as
            // text formatted with the invariant culture, so a client gets dates or decimals as
            // strings rather than in SQL Server's own types, and booleans as integers.
            sizes[i] = type == typeof(long) || type == typeof(uint) || type == typeof(ulong) ? 8
                : type == typeof(int) || type == typeof(short) || type == typeof(ushort) || type == typeof(sbyte) || type == typeof(byte) || type == typeof(bool) ? 4 : 0;
            w.Write(0);
            w.Write((ushort)1);
            if (sizes[i] > 0)
                w.Write(new byte[] { 0x26, (byte)sizes[i] });
            else
            {
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            BVarChar(w, reader.GetName(i));
        }
        long rows = 0;
        for (; reader.Read(); rows++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < sizes.Length; i++)
            {
                object value = reader.GetValue(i);
                if (sizes[i] > 0)
                {
                    w.Write((byte)(value is DBNull ? 0 : sizes[i]));
                    if (value is DBNull) continue;
                    long number = Convert.ToInt64(value);
                    if (sizes[i] == 4) w.Write((int)number); else w.Write(number);
                }
                else if (value is DBNull)
                    w.Write((ushort)0xFFFF);
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
        }
        return rows;
    }

    static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
    {
        var content = new MemoryStream();
        body(new BinaryWriter(content));
        w.Write(type);
        w.Write((ushort)content.Length);
        w.Write(content.ToArray());
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void Done(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static void Error(BinaryWriter w, int number, byte severity, string message) => Token(w, 0xAA, t =>
    {
        t.Write(number);
        t.Write((byte)1);
        t.Write(severity);
        t.Write((ushort)message.Length);
        t.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(t, "127.0.0.1");
        BVarChar(t, "");
        t.Write(1);
    });
}
