// Part of the SQL Server stand-in (see Program.cs): the TDS 7.4 side. It answers PRELOGIN without encryption,
// accepts any LOGIN7, runs SQL batches and RPCs (sp_executesql too) against the Database, and sends back rows,
// output parameters and errors in packets no larger than the negotiated size.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace SqlServerStandIn;

public sealed class TdsServer
{
    // SQL_Latin1_General_CP1_CI_AS: the client encodes varchar parameters with code page 1252.
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly Database _db;
    private readonly TcpListener _listener;

    public TdsServer(Database db, int port)
    {
        _db = db;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(() => { while (true) { var c = _listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
    }

    public int Port { get; }

    private void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            var packetSize = 4096;
            try
            {
                while (true)
                {
                    var message = ReadMessage(stream, out var type);
                    var w = new BinaryWriter(new MemoryStream());
                    var newSize = packetSize;
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: newSize = Login(w, message); break;
                        case 0x01: Batch(w, message); break;
                        case 0x03: Rpc(w, message); break;
                        case 0x06: Done(w, 0xFD, 0x20, 0); break;
                        default: Console.WriteLine($"packet type {type} ignored"); continue;
                    }
                    Send(stream, ((MemoryStream)w.BaseStream).ToArray(), packetSize);
                    packetSize = newSize;
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException)
            {
                // The client closed the connection.
            }
        }
    }

    // A message may span packets: each has an 8-byte header whose status bit 0x01 marks the last one.
    // The reset-connection bit (0x08) of a pooled connection needs nothing here.
    private static byte[] ReadMessage(Stream stream, out byte type)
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
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    private static void Send(Stream stream, byte[] data, int packetSize)
    {
        byte id = 1;
        var offset = 0;
        do
        {
            var n = Math.Min(packetSize - 8, data.Length - offset);
            var last = offset + n == data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            stream.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
    }

    private static void PreLogin(BinaryWriter w)
    {
        // Options VERSION, ENCRYPTION, INSTOPT, THREADID, MARS (token, offset, length), the terminator, then
        // their data: version 16.0, encryption 0x02 (not supported, so no TLS), instance 0, thread 0, MARS off.
        w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 4, 4, 0, 38, 0, 1, 0xFF,
            16, 0, 0, 0, 0, 0, 0x02, 0, 0, 0, 0, 0, 0 });
    }

    private static int Login(BinaryWriter w, byte[] login)
    {
        var packetSize = BitConverter.ToInt32(login, 8);
        EnvChange(w, 1, "renrilix", "master");
        w.Write((byte)0xE3);
        w.Write((ushort)8);
        w.Write(new byte[] { 7, 5 });
        w.Write(Collation);
        w.Write((byte)0);
        EnvChange(w, 4, packetSize.ToString(), "4096");
        const string program = "SQL Server stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + program.Length * 2));
        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
        BVarChar(w, program);
        w.Write(new byte[] { 16, 0, 0, 0 });
        Done(w, 0xFD, 0, 0);
        return packetSize;
    }

    // Both begin with ALL_HEADERS, whose first DWORD is its own length.
    private void Batch(BinaryWriter w, byte[] message)
    {
        var start = BitConverter.ToInt32(message, 0);
        var sql = Encoding.Unicode.GetString(message, start, message.Length - start);
        var none = new Row();
        Execute(w, false, sql, none, new Dictionary<string, int>(), () => _db.Query(sql, none));
    }

    private void Rpc(BinaryWriter w, byte[] message)
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.BaseStream.Position = r.ReadUInt32();
        var nameLength = r.ReadUInt16();
        // A procedure id instead of a name: 10 is sp_executesql, the only one the client sends here.
        var name = nameLength == 0xFFFF ? $"sp_{r.ReadUInt16()}" : Ucs2(r, nameLength);
        r.ReadUInt16();
        var values = new List<object>();
        var parameters = new Row(StringComparer.OrdinalIgnoreCase);
        var outputs = new Dictionary<string, int>();
        while (r.BaseStream.Position < message.Length)
        {
            var parameter = Ucs2(r, r.ReadByte()).TrimStart('@');
            // Status 0x01: an output parameter; 0x02: the caller's value was null.
            var status = r.ReadByte();
            var value = ReadValue(r);
            values.Add(value);
            if (values.Count > 2 || name != "sp_10")
                parameters[parameter] = value;
            if ((status & 0x01) != 0)
                outputs[parameter] = values.Count - 1;
        }
        if (name == "sp_10")
            Execute(w, true, (string)values[0], parameters, outputs, () => _db.Query((string)values[0], parameters));
        else
            Execute(w, true, name, parameters, outputs, () => _db.Call(name, parameters));
    }

    private void Execute(BinaryWriter w, bool rpc, string what, Row parameters, Dictionary<string, int> outputs, Func<Database.Answer> run)
    {
        var call = what + string.Concat(parameters.Select(p => $" @{p.Key}={Database.Show(p.Value)}"));
        Database.Answer answer;
        try
        {
            lock (_db)
                answer = run();
        }
        catch (Exception e)
        {
            Console.WriteLine($"{call} -> error: {e.Message}");
            Error(w, e.Message);
            Done(w, (byte)(rpc ? 0xFE : 0xFD), 0x02, 0);
            return;
        }
        Console.WriteLine($"{call} -> {answer.Describe()}");
        if (answer.Rows != null && answer.Columns.Length > 0)
        {
            var types = answer.Columns.Select(c => answer.Rows.Select(row => row.GetValueOrDefault(c)).FirstOrDefault(v => v != null)?.GetType() ?? typeof(string)).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)answer.Columns.Length);
            for (var i = 0; i < types.Length; i++)
            {
                w.Write(0u);
                w.Write((ushort)1);
                TypeInfo(w, types[i]);
                BVarChar(w, answer.Columns[i]);
            }
            foreach (var row in answer.Rows)
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < types.Length; i++)
                    WriteValue(w, types[i], row.GetValueOrDefault(answer.Columns[i]));
            }
            Done(w, (byte)(rpc ? 0xFF : 0xFD), (ushort)(rpc ? 0x11 : 0x10), answer.Rows.Count);
        }
        foreach (var (output, ordinal) in outputs)
        {
            var value = answer.Outputs.GetValueOrDefault(output, parameters[output]);
            var type = value?.GetType() ?? typeof(int);
            w.Write((byte)0xAC);
            w.Write((ushort)ordinal);
            BVarChar(w, "@" + output);
            w.Write((byte)0x01);
            w.Write(0u);
            w.Write((ushort)0);
            TypeInfo(w, type);
            WriteValue(w, type, value);
        }
        if (rpc)
            Done(w, 0xFE, 0, 0);
        else if (answer.Rows == null)
            Done(w, 0xFD, 0, 0);
    }

    private static object ReadValue(BinaryReader r)
    {
        var type = r.ReadByte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6F: // DATETIMN
            case 0x24: // GUID
                r.ReadByte();
                var length = r.ReadByte();
                if (length == 0)
                    return null;
                if (type == 0x68)
                    return r.ReadByte() != 0;
                if (type == 0x24)
                    return new Guid(r.ReadBytes(16));
                if (type == 0x6F)
                    return length == 4
                        ? new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16())
                        : new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
                return length switch { 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => (object)r.ReadInt64() };
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
                r.ReadBytes(2);
                var scale = r.ReadByte();
                var size = r.ReadByte();
                if (size == 0)
                    return null;
                var positive = r.ReadByte() == 1;
                var digits = new byte[16];
                r.ReadBytes(size - 1).CopyTo(digits, 0);
                return new decimal(BitConverter.ToInt32(digits, 0), BitConverter.ToInt32(digits, 4), BitConverter.ToInt32(digits, 8), !positive, scale);
            case 0xA7: // BIGVARCHAR
            case 0xE7: // BIGNVARCHAR
                var maxLength = r.ReadUInt16();
                r.ReadBytes(5);
                var encoding = type == 0xA7 ? Encoding.Latin1 : Encoding.Unicode;
                if (maxLength != 0xFFFF)
                {
                    var count = r.ReadUInt16();
                    return count == 0xFFFF ? null : encoding.GetString(r.ReadBytes(count));
                }
                // (max): PLP, a total length (all ones for NULL), then chunks until one of length 0.
                if (r.ReadUInt64() == ulong.MaxValue)
                    return null;
                var text = new MemoryStream();
                for (var chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                    text.Write(r.ReadBytes((int)chunk));
                return encoding.GetString(text.ToArray());
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
    }

    private static void TypeInfo(BinaryWriter w, Type type)
    {
        if (type == typeof(string))
        {
            w.Write((byte)0xE7);
            w.Write((ushort)8000);
            w.Write(Collation);
        }
        else if (type == typeof(decimal))
            w.Write(new byte[] { 0x6A, 13, 28, 4 });
        else
            w.Write(type == typeof(bool) ? new byte[] { 0x68, 1 }
                : type == typeof(DateTime) ? new byte[] { 0x6F, 8 }
                : type == typeof(Guid) ? new byte[] { 0x24, 16 }
                : new byte[] { 0x26, (byte)(type == typeof(long) ? 8 : type == typeof(short) ? 2 : type == typeof(byte) ? 1 : 4) });
    }

    private static void WriteValue(BinaryWriter w, Type type, object value)
    {
        if (type == typeof(string))
        {
            if (value == null)
            {
                w.Write((ushort)0xFFFF);
                return;
            }
            var text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            w.Write((ushort)text.Length);
            w.Write(text);
        }
        else if (value == null)
            w.Write((byte)0);
        else if (type == typeof(decimal))
        {
            // Money: scale 4, a sign byte and a 12-byte magnitude.
            var amount = Convert.ToDecimal(value);
            var bits = decimal.GetBits(decimal.Truncate(Math.Abs(amount) * 10000m));
            w.Write(new byte[] { 13, (byte)(amount < 0 ? 0 : 1) });
            w.Write(bits[0]);
            w.Write(bits[1]);
            w.Write(bits[2]);
        }
        else if (type == typeof(DateTime))
        {
            var time = (DateTime)value;
            w.Write((byte)8);
            w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
            w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
        }
        else if (type == typeof(Guid))
        {
            w.Write((byte)16);
            w.Write(((Guid)value).ToByteArray());
        }
        else if (type == typeof(bool))
            w.Write(new byte[] { 1, (byte)(Convert.ToBoolean(value) ? 1 : 0) });
        else if (type == typeof(long))
        {
            w.Write((byte)8);
            w.Write(Convert.ToInt64(value));
        }
        else if (type == typeof(short))
        {
            w.Write((byte)2);
            w.Write(Convert.ToInt16(value));
        }
        else if (type == typeof(byte))
            w.Write(new byte[] { 1, Convert.ToByte(value) });
        else
        {
            w.Write((byte)4);
            w.Write(Convert.ToInt32(value));
        }
    }

    private static void EnvChange(BinaryWriter w, byte type, string value, string old)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + 2 * (value.Length + old.Length)));
        w.Write(type);
        BVarChar(w, value);
        BVarChar(w, old);
    }

    // An ERROR of severity 16 with the user-error number 50000: the client throws SqlException with the message.
    private static void Error(BinaryWriter w, string message)
    {
        const string server = "stand-in";
        w.Write((byte)0xAA);
        w.Write((ushort)(15 + 2 * (message.Length + server.Length)));
        w.Write(50000);
        w.Write(new byte[] { 1, 16 });
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(w, server);
        BVarChar(w, "");
        w.Write(1);
    }

    private static void Done(BinaryWriter w, byte token, ushort status, long rows)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rows);
    }

    private static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    private static string Ucs2(BinaryReader r, int length) => Encoding.Unicode.GetString(r.ReadBytes(length * 2));
}
