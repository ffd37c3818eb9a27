// Stands in for SQL Server: a TDS listener that SqlClient logs in to without TLS (Encrypt=false) and
// whose RPC (stored procedure) calls are run on MariaDB through MySqlConnector, parameters by name.
// It answers the rows as NVARCHAR columns, or a MariaDB error as an ERROR token. Only what the
// service's two procedure calls need: NVARCHAR parameters, no SQL batches, no login check.
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

class TdsListener(string endpoint, string mariaDb)
{
    static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    const int PacketSize = 4096;

    public async Task RunAsync()
    {
        var listener = new TcpListener(IPEndPoint.Parse(endpoint));
        listener.Start();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            while (true)
            {
                var (type, payload) = await Receive(stream);
                if (payload == null)
                    return;
                var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                if (type == 0x12)
                    PreLogin(reply);
                else if (type == 0x10)
                    LoginAck(reply);
                else if (type == 0x03)
                    await Rpc(payload, reply);
                else
                    Done(reply, 0xFD, 0, 0, 0);
                await Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
            }
        }
    }

    /// <summary>Reads one message, which may span several packets; a null payload when the client has gone.</summary>
    static async Task<(byte, byte[])> Receive(NetworkStream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        do
        {
            try { await stream.ReadExactlyAsync(header); }
            catch (Exception e) when (e is EndOfStreamException || e is IOException) { return (0, null); }
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            await stream.ReadExactlyAsync(body);
            payload.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (header[0], payload.ToArray());
    }

    static async Task Send(NetworkStream stream, byte[] message)
    {
        byte packet = 1;
        for (int offset = 0; offset < message.Length || offset == 0; offset += PacketSize - 8, packet++)
        {
            int length = Math.Min(PacketSize - 8, message.Length - offset);
            bool last = offset + length >= message.Length;
            var header = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet, 0 };
            await stream.WriteAsync(header);
            await stream.WriteAsync(message.AsMemory(offset, length));
            if (last)
                break;
        }
    }

    static void PreLogin(BinaryWriter w)
    {
        // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte): NOT_SUP, terminator.
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 0x02 });
    }

    static void LoginAck(BinaryWriter w)
    {
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)collation.Length); t.Write(collation); t.Write((byte)0); });
        Token(w, 0xAD, t =>
        {
            t.Write((byte)1);
            t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(t, "TDS stand-in");
            t.Write(new byte[] { 11, 0, 0, 0 });
        });
        Done(w, 0xFD, 0, 0, 0);
    }

    async Task Rpc(byte[] payload, BinaryWriter w)
    {
        int pos = BitConverter.ToInt32(payload, 0);
        int nameLength = BitConverter.ToUInt16(payload, pos);
        string procedure = Encoding.Unicode.GetString(payload, pos + 2, nameLength * 2).Trim('[', ']');
        pos += 2 + nameLength * 2 + 2;
        try
        {
            await using var connection = new MySqlConnection(mariaDb);
            await connection.OpenAsync();
            await using var command = new MySqlCommand(procedure, connection) { CommandType = CommandType.StoredProcedure };
            while (pos < payload.Length)
            {
                string name = Encoding.Unicode.GetString(payload, pos + 1, payload[pos] * 2);
                pos += 1 + payload[pos] * 2 + 1;
                if (payload[pos] != 0xE7)
                    throw new NotSupportedException("parameter " + name + " is not NVARCHAR");
                int length = BitConverter.ToUInt16(payload, pos + 8);
                pos += 10;
                command.Parameters.AddWithValue(name, length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(payload, pos, length));
                pos += length == 0xFFFF ? 0 : length;
            }
            await using var reader = await command.ExecuteReaderAsync();
            do
            {
                if (reader.FieldCount == 0)
                    continue;
                w.Write((byte)0x81);
                w.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    w.Write(0u);
                    w.Write((ushort)1);
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(collation);
                    BVarChar(w, reader.GetName(i));
                }
                long rows = 0;
                for (; await reader.ReadAsync(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (reader.IsDBNull(i))
                        {
                            w.Write((ushort)0xFFFF);
                            continue;
                        }
                        var text = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                        // Longer values are cut to 4000 characters, matching the 8000-byte
                        // NVARCHAR each column was described with; SQL Server sends the real type
                        // and the whole value.
                        text = text.Substring(0, Math.Min(text.Length, 4000));
                        w.Write((ushort)(text.Length * 2));
                        w.Write(text.ToCharArray());
                    }
                }
                Done(w, 0xFF, 0x11, 0xC1, rows);
            } while (await reader.NextResultAsync());
            // The return status always goes as 0, where SQL Server sends what the procedure
            // returned.
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, 0xFE, 0, 0xE0, 0);
        }
        catch (Exception e) when (e is MySqlException || e is NotSupportedException)
        {
            // Rows already written for earlier result sets are dropped, so the client sees only
            // the error, where SQL Server would deliver them first.
            w.BaseStream.SetLength(0);
            Token(w, 0xAA, t =>
            {
                // Every error goes as number 50000, state 1, class 16 with MariaDB's text, where
                // SQL Server sends the real error number.
                t.Write(50000);
                t.Write((byte)1);
                t.Write((byte)16);
                t.Write((ushort)e.Message.Length);
                t.Write(e.Message.ToCharArray());
                BVarChar(t, "TDS stand-in");
                BVarChar(t, procedure);
                t.Write(0);
            });
            Done(w, 0xFE, 0x02, 0xE0, 0);
        }
    }

    static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
    {
        var content = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        body(content);
        var bytes = ((MemoryStream)content.BaseStream).ToArray();
        w.Write(type);
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(text.ToCharArray());
    }

    static void Done(BinaryWriter w, byte type, ushort status, ushort command, long rows)
    {
        w.Write(type);
        w.Write(status);
        w.Write(command);
        w.Write(rows);
    }
}
