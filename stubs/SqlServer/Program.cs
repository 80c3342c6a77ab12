// Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1:1433 that accepts any login and hands
// every SQL batch and procedure call to PostgreSQL (connection string: first argument).
// Statements run as they are; @parameters become PostgreSQL parameters sent untyped, so that
// PostgreSQL infers each type from its place; a procedure call runs as CALL name(param => value).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

// Accepts connections on the loopback port forever and serves each on its own task with its own
// PostgreSQL connection; an exception ends only that connection after its message is printed.
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() =>
    {
        try { Tds.Serve(client, args[0]); }
        catch (Exception ex) { Console.WriteLine(ex.Message); }
        finally { client.Dispose(); }
    });
}

static class Tds
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Serve(TcpClient client, string pgConn)
    {
        var stream = client.GetStream();
        using var pg = new NpgsqlConnection(pgConn);
        while (true)
        {
            var (type, msg) = Read(stream);
            if (msg == null) return;
            var w = new BinaryWriter(new MemoryStream());
            if (type == 0x12) // PRELOGIN: VERSION, ENCRYPTION = not supported
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
            else if (type == 0x10) // LOGIN7: any login
            {
                pg.Open();
                w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); w.Write(Collation); w.Write((byte)0);
                var prog = Encoding.Unicode.GetBytes("PostgreSQL");
                w.Write((byte)0xAD); w.Write((ushort)(10 + prog.Length)); w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                w.Write((byte)(prog.Length / 2)); w.Write(prog); w.Write(new byte[] { 15, 0, 0, 0 });
                Done(w, 0xFD, 0, 0);
            }
            else if (type == 0x01) // SQL batch
            {
                int headers = BitConverter.ToInt32(msg, 0);
                Run(w, pg, Encoding.Unicode.GetString(msg, headers, msg.Length - headers), new List<string?>(), false);
            }
            else if (type == 0x03) // RPC
                Rpc(w, pg, new BinaryReader(new MemoryStream(msg)));
            Send(stream, ((MemoryStream)w.BaseStream).ToArray());
        }
    }

    static (int, byte[]?) Read(Stream s)
    {
        var msg = new MemoryStream();
        var head = new byte[8];
        int type;
        do
        {
            if (!Fill(s, head)) return (0, null);
            type = head[0];
            var body = new byte[(head[2] << 8 | head[3]) - 8];
            if (!Fill(s, body)) return (0, null);
            msg.Write(body);
        } while ((head[1] & 1) == 0);
        return (type, msg.ToArray());
    }

    static bool Fill(Stream s, byte[] b)
    {
        try { s.ReadExactly(b); return true; }
        catch (Exception) { return false; }
    }

    static void Send(Stream s, byte[] data)
    {
        for (int pos = 0, id = 1; ; id++)
        {
            int n = Math.Min(4088, data.Length - pos);
            bool last = pos + n == data.Length;
            s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
            s.Write(data, pos, n);
            pos += n;
            if (last) break;
        }
    }

    static void Rpc(BinaryWriter w, NpgsqlConnection pg, BinaryReader r)
    {
        r.ReadBytes(r.ReadInt32() - 4);
        int n = r.ReadUInt16();
        // Procedure id 10 is sp_executesql; any other id becomes a CALL of "#id", where SQL Server
        // would run the matching system procedure.
        string proc = n == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(2 * n));
        r.ReadUInt16();
        var pars = new List<(string Name, string? Value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte())).TrimStart('@');
            r.ReadByte();
            pars.Add((name, Value(r)));
        }
        string sql;
        if (proc == "#10" || proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var named = pars.Skip(2).Select(p => p.Name).ToList();
            sql = Regex.Replace(pars[0].Value ?? "", @"@(\w+)", m =>
            {
                int i = named.FindIndex(x => x.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                return i < 0 ? m.Value : "$" + (i + 1);
            });
            pars = pars.Skip(2).ToList();
        }
        else
            sql = "CALL " + proc.Replace("[", "").Replace("]", "").Split('.').Last()
                + "(" + string.Join(", ", pars.Select((p, i) => p.Name + " => $" + (i + 1))) + ")";
        Run(w, pg, sql, pars.Select(p => p.Value).ToList(), true);
    }

    /// <summary>
    /// A parameter's value as PostgreSQL's text input of it; null for NULL.
    /// </summary>
    static string? Value(BinaryReader r)
    {
        int type = r.ReadByte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F:
                r.ReadByte();
                int len = r.ReadByte();
                if (len == 0) return null;
                var d = r.ReadBytes(len);
                if (type == 0x68) return d[0] != 0 ? "true" : "false";
                if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(d).ToString("R", Inv) : BitConverter.ToDouble(d).ToString("R", Inv);
                if (type == 0x6F)
                    return Epoch.AddDays(BitConverter.ToInt32(d)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, 4) * 10 / 3.0)).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
                return (len == 1 ? d[0] : len == 2 ? BitConverter.ToInt16(d) : len == 4 ? BitConverter.ToInt32(d) : BitConverter.ToInt64(d)).ToString(Inv);
            case 0xE7:
                int max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    int size = r.ReadUInt16();
                    return size == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
                }
                if (r.ReadUInt64() == ulong.MaxValue) return null;
                var plp = new MemoryStream();
                for (int chunk; (chunk = r.ReadInt32()) > 0;) plp.Write(r.ReadBytes(chunk));
                return Encoding.Unicode.GetString(plp.ToArray());
            case 0x63:
                r.ReadInt32();
                r.ReadBytes(5);
                return Encoding.Unicode.GetString(r.ReadBytes(r.ReadInt32()));
        }
        throw new NotSupportedException($"parameter type 0x{type:X2}");
    }

    static void Run(BinaryWriter w, NpgsqlConnection pg, string sql, List<string?> values, bool proc)
    {
        byte done = proc ? (byte)0xFF : (byte)0xFD;
        try
        {
            using var cmd = new NpgsqlCommand(sql, pg);
            foreach (var v in values)
                cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Unknown, Value = (object?)v ?? DBNull.Value });
            using var rd = cmd.ExecuteReader();
            do
            {
                if (rd.FieldCount == 0) continue;
                // Integer columns always go out as 4-byte int, so a bigint keeps only its low 32
                // bits through the unchecked cast in Column, and decimals go out as 8-byte float,
                // where SQL Server sends bigint in 8 bytes and decimal as its own type.
                var types = Enumerable.Range(0, rd.FieldCount).Select(i => rd.GetFieldType(i) == typeof(DateOnly) ? TypeCode.DateTime : Type.GetTypeCode(rd.GetFieldType(i))).ToArray();
                w.Write((byte)0x81); w.Write((ushort)types.Length);
                for (int i = 0; i < types.Length; i++)
                {
                    w.Write(0); w.Write((ushort)9);
                    w.Write(TypeInfo(types[i]));
                    w.Write((byte)rd.GetName(i).Length); w.Write(Encoding.Unicode.GetBytes(rd.GetName(i)));
                }
                int rows = 0;
                for (; rd.Read(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++) Column(w, types[i], rd.IsDBNull(i) ? null : types[i] == TypeCode.DateTime ? rd.GetDateTime(i) : rd.GetValue(i));
                }
                Done(w, done, 0x11, rows);
            } while (rd.NextResult());
            if (proc)
            {
                Done(w, 0xFF, 0x11, Math.Max(rd.RecordsAffected, 0));
                w.Write((byte)0x79); w.Write(0);
                Done(w, 0xFE, 0, 0);
            }
            else Done(w, 0xFD, 0x10, Math.Max(rd.RecordsAffected, 0));
        }
        catch (Exception ex)
        {
            w.BaseStream.SetLength(0);
            var msg = Encoding.Unicode.GetBytes(ex.Message);
            w.Write((byte)0xAA); w.Write((ushort)(14 + msg.Length));
            // Every failure is reported as error 50000, state 1, severity 16 with PostgreSQL's
            // message, unlike SQL Server, which sends the number of the actual error.
            w.Write(50000); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)(msg.Length / 2)); w.Write(msg); w.Write((byte)0); w.Write((byte)0); w.Write(0);
            Done(w, proc ? (byte)0xFE : (byte)0xFD, 2, 0);
        }
    }

    static byte[] TypeInfo(TypeCode t) => t switch
    {
        TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 or TypeCode.Byte => new byte[] { 0x26, 4 },
        TypeCode.Boolean => new byte[] { 0x68, 1 },
        TypeCode.Single or TypeCode.Double or TypeCode.Decimal => new byte[] { 0x6D, 8 },
        TypeCode.DateTime => new byte[] { 0x6F, 8 },
        _ => new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation).ToArray(),
    };

    static void Column(BinaryWriter w, TypeCode t, object? v)
    {
        switch (t)
        {
            case TypeCode.Int16: case TypeCode.Int32: case TypeCode.Int64: case TypeCode.Byte:
                if (v == null) w.Write((byte)0); else { w.Write((byte)4); w.Write(unchecked((int)Convert.ToInt64(v))); }
                break;
            case TypeCode.Boolean:
                if (v == null) w.Write((byte)0); else { w.Write((byte)1); w.Write((bool)v); }
                break;
            case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                if (v == null) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
                break;
            case TypeCode.DateTime:
                if (v == null) { w.Write((byte)0); break; }
                var dt = (DateTime)v;
                w.Write((byte)8); w.Write((dt.Date - Epoch).Days); w.Write((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            default:
                if (v == null) { w.Write((ushort)0xFFFF); break; }
                var s = Encoding.Unicode.GetBytes(Convert.ToString(v, Inv) ?? "");
                w.Write((ushort)s.Length); w.Write(s);
                break;
        }
    }

    static void Done(BinaryWriter w, byte token, ushort status, long rows)
    {
        w.Write(token); w.Write(status); w.Write((ushort)0); w.Write(rows);
    }
}
