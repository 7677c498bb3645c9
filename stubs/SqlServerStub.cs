// A stand-in for SQL Server: speaks TDS on loopback and runs each script on in-memory SQLite.
using Microsoft.Data.Sqlite;
using SQLitePCL;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

public static class SqlServerStub
{
    /// <summary>
    /// One in-memory SQLite database serves every connection, so all clients see the same tables,
    /// and the lock in Reply lets only one script run at a time, unlike SQL Server, where separate
    /// connections run concurrently.
    /// </summary>
    static readonly SqliteConnection Database = new("Data Source=:memory:");

    public static void Main(string[] arguments)
    {
        Console.WriteLine("Listening on 127.0.0.1:" + Start(arguments.Length > 0 ? int.Parse(arguments[0]) : 1433));
        Thread.Sleep(Timeout.Infinite);
    }

    public static int Start(int port)
    {
        Database.Open();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static void Serve(TcpClient client)
    {
        var stream = client.GetStream();
        var header = new byte[8];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
                if ((header[1] & 1) == 0)
                    continue;
                var reply = Reply(header[0], message.ToArray());
                message.SetLength(0);
                for (int offset = 0; offset < reply.Length; offset += 4088)
                {
                    int length = Math.Min(4088, reply.Length - offset);
                    stream.Write(new byte[] { 4, (byte)(offset + length == reply.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 0, 0 });
                    stream.Write(reply, offset, length);
                }
            }
        }
        catch (IOException)
        {
            client.Close();
        }
    }

    static byte[] Reply(byte type, byte[] message)
    {
        var output = new MemoryStream();
        var reply = new BinaryWriter(output, Encoding.Unicode);
        if (type == 0x12)
            reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
        else if (type == 0x10)
        {
            reply.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 15, 0, 0, 0 });
            Done(reply, 0xFD, 0, 0, 0);
        }
        else if (type == 0x06)
            Done(reply, 0xFD, 0x20, 0, 0);
        else
            lock (Database)
                Run(reply, message, type == 0x03 ? (byte)0xFF : (byte)0xFD);
        return output.ToArray();
    }

    static void Run(BinaryWriter reply, byte[] message, byte done)
    {
        int headers = BitConverter.ToInt32(message);
        long changes = raw.sqlite3_total_changes(Database.Handle);
        try
        {
            using (var command = Database.CreateCommand())
            {
                if (done == 0xFD)
                    command.CommandText = Encoding.Unicode.GetString(message[headers..]);
                else
                {
                    var reader = new BinaryReader(new MemoryStream(message[(headers + 6)..]), Encoding.Unicode);
                    var parameters = new List<SqliteParameter>();
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                        parameters.Add(new SqliteParameter(new string(reader.ReadChars(reader.ReadByte())), Value(reader) ?? DBNull.Value));
                    command.CommandText = (string)parameters[0].Value;
                    command.Parameters.AddRange(parameters.Skip(2));
                }
                // Scripts run on SQLite, so they must be written in SQLite's SQL, and failures
                // come back with SQLite's messages, such as the "no such table" the tests check
                // for, whereas SQL Server runs them as T-SQL.
                using (var rows = command.ExecuteReader())
                    do
                        if (rows.FieldCount > 0)
                            ResultSet(reply, rows, done);
                    while (rows.NextResult());
            }
            changes = raw.sqlite3_total_changes(Database.Handle) - changes;
            Done(reply, done, changes > 0 ? 0x10 : 0, 0, changes);
        }
        catch (Exception exception)
        {
            string error = exception.Message;
            reply.Write((byte)0xAA);
            reply.Write((ushort)(14 + 2 * error.Length));
            reply.Write(new byte[] { 0x50, 0xC3, 0, 0, 1, 16 });
            reply.Write((ushort)error.Length);
            reply.Write(error.ToCharArray());
            reply.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
            Done(reply, done, 0x02, 0, 0);
        }
        if (done == 0xFF)
        {
            reply.Write(new byte[] { 0x79, 0, 0, 0, 0 });
            Done(reply, 0xFE, 0, 0, 0);
        }
    }

    static void ResultSet(BinaryWriter reply, SqliteDataReader rows, byte done)
    {
        var types = Enumerable.Range(0, rows.FieldCount).Select(rows.GetFieldType)
            .Select(type => type == typeof(long) ? (byte)0x26 : type == typeof(double) ? (byte)0x6D : (byte)0xE7).ToArray();
        reply.Write((byte)0x81);
        reply.Write((ushort)types.Length);
        for (int column = 0; column < types.Length; column++)
        {
            reply.Write(new byte[] { 0, 0, 0, 0, 1, 0, types[column] });
            reply.Write(types[column] == 0xE7 ? new byte[] { 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 } : new byte[] { 8 });
            var name = rows.GetName(column).Take(128).ToArray();
            reply.Write((byte)name.Length);
            reply.Write(name);
        }
        int count = 0;
        for (; rows.Read(); count++)
        {
            reply.Write((byte)0xD1);
            for (int column = 0; column < types.Length; column++)
                if (types[column] == 0xE7)
                {
                    string text = rows.IsDBNull(column) ? null : rows.GetString(column);
                    reply.Write((ushort)(text == null ? 0xFFFF : 2 * text.Length));
                    reply.Write((text ?? "").ToCharArray());
                }
                else if (rows.IsDBNull(column))
                    reply.Write((byte)0);
                else
                {
                    reply.Write((byte)8);
                    reply.Write(types[column] == 0x26 ? rows.GetInt64(column) : BitConverter.DoubleToInt64Bits(rows.GetDouble(column)));
                }
        }
        Done(reply, done, 0x11, 0xC1, count);
    }

    static object Value(BinaryReader reader)
    {
        byte type = reader.ReadBytes(2)[1];
        if (type == 0xE7 && reader.ReadUInt16() == 0xFFFF)
        {
            var text = new MemoryStream();
            reader.ReadBytes(13);
            for (int length; (length = reader.ReadInt32()) > 0;)
                text.Write(reader.ReadBytes(length));
            return Encoding.Unicode.GetString(text.ToArray());
        }
        if (type == 0xE7)
        {
            reader.ReadBytes(5);
            int length = reader.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }
        byte scale = reader.ReadBytes(type == 0x6C ? 3 : 1).Last();
        var bytes = reader.ReadBytes(reader.ReadByte());
        if (bytes.Length == 0)
            return null;
        if (type == 0x6D)
            return bytes.Length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes);
        if (type == 0x6C)
            return (decimal)new BigInteger(bytes.AsSpan(1), true) * (bytes[0] == 0 ? -1 : 1) / (decimal)Math.Pow(10, scale);
        return (long)new BigInteger(bytes, bytes.Length == 1);
    }

    static void Done(BinaryWriter reply, byte token, int status, int command, long count)
    {
        reply.Write(token);
        reply.Write((ushort)status);
        reply.Write((ushort)command);
        reply.Write(count);
    }
}
