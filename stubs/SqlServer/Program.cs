// SQL Server stand-in: answers TDS 7.4 SQL batches from an in-memory SQLite database loaded from a script.
// Usage: SqlServer <port> <script.sql>; listens on 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Every query from every connection runs against this one in-memory database, so a batch's writes
// stay visible to later connections until the process ends.
var database = new SqliteConnection("Data Source=:memory:");
database.Open();
// T-SQL LIKE: % _ [0-9] [^...], case-insensitive (SQLite calls like(pattern, value) for "value LIKE pattern")
database.CreateFunction("like", (string pattern, string value) => value != null && Regex.IsMatch(value,
    "^" + Regex.Replace(pattern, @"\[[^\]]*\]|%|_|[^\[%_]+", x => x.Value == "%" ? ".*" : x.Value == "_" ? "." : x.Value[0] == '[' ? x.Value : Regex.Escape(x.Value)) + "$",
    RegexOptions.IgnoreCase | RegexOptions.Singleline));
using (var load = database.CreateCommand())
{
    load.CommandText = File.ReadAllText(args[1]);
    load.ExecuteNonQuery();
}

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using var stream = client.GetStream();
    try
    {
        while (true)
        {
            // A message is one or more packets: 8-byte header (type, status 0x01 = last, big-endian length), then payload
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                await stream.ReadExactlyAsync(header);
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                await stream.ReadExactlyAsync(payload);
                message.Write(payload);
            } while ((header[1] & 1) == 0);

            var bytes = message.ToArray();
            byte[] reply = header[0] switch
            {
                // PRELOGIN: VERSION, ENCRYPTION = 2 (not supported), MARS = 0
                0x12 => [0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2, 0],
                // LOGIN7, any login: LOGINACK (TDS 7.4, no program name) and DONE
                0x10 => [0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 14, 0, 0, 0, .. Done(0, 0)],
                // SQLBatch: ALL_HEADERS (its first int32 is its length), then the UTF-16 text
                0x01 => Batch(Encoding.Unicode.GetString(bytes[BitConverter.ToInt32(bytes)..])),
                _ => null
            };
            if (reply != null)
                await Send(stream, reply);
        }
    }
    catch (EndOfStreamException) { }
    catch (IOException) { }
}

byte[] Batch(string sql)
{
    var output = new MemoryStream();
    var writer = new BinaryWriter(output);
    try
    {
        lock (database)
        {
            using var command = database.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            // COLMETADATA: integers as INTN(4), text as NVARCHAR(4000) with a collation
            var integer = new bool[reader.FieldCount];
            writer.Write((byte)0x81);
            writer.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                integer[i] = reader.GetDataTypeName(i).ToUpperInvariant().Contains("INT");
                writer.Write(0);
                writer.Write((ushort)1);
                writer.Write(integer[i] ? [0x26, 4] : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                WriteName(writer, reader.GetName(i));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (integer[i])
                    {
                        writer.Write((byte)4);
                        writer.Write(reader.GetInt32(i));
                    }
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(reader.GetString(i));
                        writer.Write((ushort)text.Length);
                        writer.Write(text);
                    }
                }
            }
            writer.Write(Done(0x10, rows));
        }
    }
    catch (SqliteException exception)
    {
        // ERROR token (number, state, class, message, no server or procedure name, line), then DONE with the error bit
        output.SetLength(0);
        writer.Write((byte)0xAA);
        writer.Write((ushort)(4 + 1 + 1 + 2 + exception.Message.Length * 2 + 1 + 1 + 4));
        // Every SQLite error is reported as number 50000, state 1, class 16, whereas SQL Server
        // gives each error its own number.
        writer.Write(50000);
        writer.Write(new byte[] { 1, 16 });
        writer.Write((ushort)exception.Message.Length);
        writer.Write(Encoding.Unicode.GetBytes(exception.Message));
        writer.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
        writer.Write(Done(0x02, 0));
    }
    return output.ToArray();
}

// B_VARCHAR: length in characters, then UTF-16
void WriteName(BinaryWriter writer, string name)
{
    writer.Write((byte)name.Length);
    writer.Write(Encoding.Unicode.GetBytes(name));
}

byte[] Done(ushort status, long rows) => [0xFD, .. BitConverter.GetBytes(status), 0xC1, 0, .. BitConverter.GetBytes(rows)];

// Replies go out as tabular-result packets (type 0x04) of at most 4096 bytes
async Task Send(Stream stream, byte[] data)
{
    var offset = 0;
    byte packetId = 1;
    do
    {
        var size = Math.Min(4088, data.Length - offset);
        var packet = new byte[size + 8];
        packet[0] = 0x04;
        packet[1] = (byte)(offset + size == data.Length ? 1 : 0);
        packet[2] = (byte)((size + 8) >> 8);
        packet[3] = (byte)(size + 8);
        packet[6] = packetId++;
        Array.Copy(data, offset, packet, 8, size);
        await stream.WriteAsync(packet);
        offset += size;
    } while (offset < data.Length);
}
