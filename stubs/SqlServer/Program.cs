// Stand-in for SQL Server, which can't be had here. It listens on 127.0.0.1:1433 and speaks the
// part of TDS that FECodigoBarra's SqlClient calls use: PRELOGIN (no encryption), LOGIN7 (which
// opens a MariaDB connection as the login's user, in its database) and RPC (which calls the named
// procedure on MariaDB and sends back its result sets as NVarChar text). Where MariaDB refuses the
// login or fails a call, the connection is closed and the client throws.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

byte[] collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    MySqlConnection? db = null;
    try
    {
        var stream = client.GetStream();
        while (true)
        {
            var (type, message) = ReadMessage(stream);
            if (type == 0x12)
            {
                // Option ENCRYPTION at offset 6, length 1; terminator; 2 = not supported.
                Send(stream, [0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02]);
            }
            else if (type == 0x10)
            {
                db = Login(message);
                Send(stream, LoginAck());
            }
            else if (type == 0x03 && db != null)
            {
                Send(stream, Call(db, message));
            }
            else
            {
                return;
            }
        }
    }
    catch (Exception e) when (e is not EndOfStreamException)
    {
        Console.Error.WriteLine(e.Message);
    }
    finally
    {
        db?.Dispose();
        client.Dispose();
    }
}

// A message runs over packets (8-byte header, big-endian length) up to the one with status bit 0x01.
static (byte Type, byte[] Payload) ReadMessage(NetworkStream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        var payload = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(payload);
        message.Write(payload);
    }
    while ((header[1] & 0x01) == 0);
    return (header[0], message.ToArray());
}

static void Send(NetworkStream stream, byte[] reply)
{
    const int size = 4096 - 8;
    for (int at = 0, id = 1; ; at += size, id++)
    {
        int length = Math.Min(size, reply.Length - at);
        bool last = at + length == reply.Length;
        stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0]);
        stream.Write(reply, at, length);
        if (last)
        {
            return;
        }
    }
}

static MySqlConnection Login(byte[] login)
{
    // Offset and length (in characters) pairs: UserName at 40, Password at 44, Database at 68.
    byte[] Field(int at) => login.AsSpan(BitConverter.ToUInt16(login, at), 2 * BitConverter.ToUInt16(login, at + 2)).ToArray();
    var password = Field(44);
    for (int i = 0; i < password.Length; i++)
    {
        int b = password[i] ^ 0xA5;
        password[i] = (byte)(b << 4 | b >> 4);
    }
    var db = new MySqlConnection(new MySqlConnectionStringBuilder
    {
        Server = "127.0.0.1",
        UserID = Encoding.Unicode.GetString(Field(40)),
        Password = Encoding.Unicode.GetString(password),
        Database = Encoding.Unicode.GetString(Field(68)),
    }.ConnectionString);
    db.Open();
    return db;
}

byte[] LoginAck()
{
    var reply = new BinaryWriter(new MemoryStream());
    var program = Encoding.Unicode.GetBytes("SqlServer stand-in");
    reply.Write((byte)0xAD);
    reply.Write((ushort)(1 + 4 + 1 + program.Length + 4));
    reply.Write([0x01, 0x74, 0x00, 0x00, 0x04, (byte)(program.Length / 2)]);
    reply.Write(program);
    reply.Write([1, 0, 0, 0]);
    // ENVCHANGE: the collation that NVarChar parameters need.
    reply.Write([0xE3, 8, 0, 7, 5]);
    reply.Write(collation);
    reply.Write((byte)0);
    WriteDone(reply, 0xFD, 0, 0);
    return ((MemoryStream)reply.BaseStream).ToArray();
}

byte[] Call(MySqlConnection db, byte[] rpc)
{
    var request = new BinaryReader(new MemoryStream(rpc));
    request.BaseStream.Position = request.ReadUInt32(); // past ALL_HEADERS
    var procedure = Encoding.Unicode.GetString(request.ReadBytes(2 * request.ReadUInt16()));
    request.ReadUInt16(); // option flags
    using var command = new MySqlCommand { Connection = db };
    while (request.BaseStream.Position < rpc.Length)
    {
        request.ReadBytes(2 * request.ReadByte() + 1); // name, status
        byte type = request.ReadByte();
        if (type != 0xE7 && type != 0xA5)
        {
            throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
        ushort maxLength = request.ReadUInt16();
        if (type == 0xE7)
        {
            request.ReadBytes(collation.Length);
        }
        var value = ReadValue(request, maxLength);
        command.Parameters.AddWithValue("@p" + command.Parameters.Count,
            value == null ? DBNull.Value : type == 0xE7 ? Encoding.Unicode.GetString(value) : value);
    }
    command.CommandText = $"CALL `{procedure}`({string.Join(", ", command.Parameters.Select(p => p.ParameterName))})";

    var reply = new BinaryWriter(new MemoryStream());
    using (var results = command.ExecuteReader())
    {
        do
        {
            if (results.FieldCount == 0)
            {
                continue;
            }
            reply.Write((byte)0x81);
            reply.Write((ushort)results.FieldCount);
            for (int i = 0; i < results.FieldCount; i++)
            {
                reply.Write(0u);
                reply.Write((ushort)0x01);
                reply.Write((byte)0xE7);
                reply.Write((ushort)8000);
                reply.Write(collation);
                reply.Write((byte)results.GetName(i).Length);
                reply.Write(Encoding.Unicode.GetBytes(results.GetName(i)));
            }
            long rows = 0;
            for (; results.Read(); rows++)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < results.FieldCount; i++)
                {
                    var text = results.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(results.GetValue(i), CultureInfo.InvariantCulture)!);
                    reply.Write((ushort)(text?.Length ?? 0xFFFF));
                    reply.Write(text ?? []);
                }
            }
            WriteDone(reply, 0xFF, 0x11, rows);
        }
        while (results.NextResult());
        WriteDone(reply, 0xFE, 0x10, Math.Max(0, results.RecordsAffected));
    }
    return ((MemoryStream)reply.BaseStream).ToArray();
}

// NVarChar and byte[] values: USHORT length (0xFFFF = NULL), or PLP chunks where the maximum is 0xFFFF.
static byte[]? ReadValue(BinaryReader request, ushort maxLength)
{
    if (maxLength != 0xFFFF)
    {
        ushort length = request.ReadUInt16();
        return length == 0xFFFF ? null : request.ReadBytes(length);
    }
    if (request.ReadUInt64() == ulong.MaxValue)
    {
        return null;
    }
    var value = new MemoryStream();
    for (uint chunk; (chunk = request.ReadUInt32()) != 0;)
    {
        value.Write(request.ReadBytes((int)chunk));
    }
    return value.ToArray();
}

static void WriteDone(BinaryWriter reply, byte token, ushort status, long count)
{
    reply.Write(token);
    reply.Write(status);
    reply.Write((ushort)0xC1);
    reply.Write(count);
}
