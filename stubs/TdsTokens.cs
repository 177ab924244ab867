// Stand-in for the outside source database: the TDS token writer and parameter reader of the
// TDS endpoint (TdsEndpoint.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Kingdee.BOS.StandIn
{
    internal sealed class TokenWriter
    {
        private readonly MemoryStream _ms = new MemoryStream();
        private readonly BinaryWriter _w;
        public TokenWriter() { _w = new BinaryWriter(_ms, Encoding.Unicode); }
        public byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }

        private void BVarChar(string s) { s = s ?? ""; _w.Write((byte)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            _w.Write((byte)0xE3);
            _w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
            _w.Write(type); BVarChar(newValue); BVarChar(oldValue);
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            _w.Write((byte)0xE3);
            _w.Write((ushort)(1 + 1 + newValue.Length + 1 + oldValue.Length));
            _w.Write(type); _w.Write((byte)newValue.Length); _w.Write(newValue); _w.Write((byte)oldValue.Length); _w.Write(oldValue);
        }

        public void LoginAck()
        {
            const string name = "TDS stand-in";
            _w.Write((byte)0xAD);
            _w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            _w.Write((byte)1);
            _w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(name);
            _w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        }

        public void Done(byte token, ushort status, ushort curCmd, long rowCount)
        {
            _w.Write(token); _w.Write(status); _w.Write(curCmd); _w.Write((ulong)rowCount);
        }

        public void Error(int number, byte severity, string message)
        {
            const string server = "standin";
            message = message ?? "";
            if (message.Length > 4000) message = message.Substring(0, 4000);
            _w.Write((byte)0xAA);
            // The state is always 1, the procedure name is empty and the line number is always 1,
            // and the message is cut at 4000 characters.
            _w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            _w.Write(number); _w.Write((byte)1); _w.Write(severity);
            _w.Write((ushort)message.Length); _w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(server); BVarChar("");
            _w.Write(1);
        }

        public void ReturnStatus(int value) { _w.Write((byte)0x79); _w.Write(value); }

        private enum Kind { Int, Bit, Decimal, Float, DateTime, NVarChar, NVarCharMax }

        private sealed class Column { public Kind Kind; public int Size; public byte Scale; public string Name; }

        /// <summary>COLMETADATA and a ROW per row; each column typed from its PostgreSQL type and values.</summary>
        public void Result(List<DbColumn> schema, List<object[]> rows)
        {
            var columns = new List<Column>();
            for (int i = 0; i < schema.Count; i++)
            {
                var type = schema[i].DataType ?? typeof(string);
                var values = rows.Select(r => r[i]).Where(v => v != null && !(v is DBNull)).ToList();
                // Column names are sent in upper case, while SQL Server keeps their case as
                // written.
                var c = new Column { Name = schema[i].ColumnName.ToUpperInvariant() };
                if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
                { c.Kind = Kind.Int; c.Size = type == typeof(long) ? 8 : type == typeof(short) ? 2 : type == typeof(byte) ? 1 : 4; }
                else if (type == typeof(bool)) c.Kind = Kind.Bit;
                else if (type == typeof(decimal))
                {
                    c.Kind = Kind.Decimal;
                    int scale = schema[i].NumericScale ?? -1;
                    if (scale < 0) scale = values.Select(v => (decimal.GetBits((decimal)v)[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
                    c.Scale = (byte)Math.Min(scale, 18);
                }
                else if (type == typeof(double) || type == typeof(float)) c.Kind = Kind.Float;
                else if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) c.Kind = Kind.DateTime;
                else
                {
                    int size = schema[i].ColumnSize ?? -1;
                    int longest = values.Select(v => Text(v).Length).DefaultIfEmpty(0).Max();
                    if (size <= 0 || size > 4000) size = longest <= 4000 ? 4000 : -1;
                    c.Kind = size < 0 || longest > size ? Kind.NVarCharMax : Kind.NVarChar;
                    c.Size = Math.Max(size, 1);
                }
                columns.Add(c);
            }
            _w.Write((byte)0x81);
            _w.Write((ushort)columns.Count);
            foreach (var c in columns)
            {
                _w.Write((uint)0);
                _w.Write((ushort)0x0009);
                switch (c.Kind)
                {
                    case Kind.Int: _w.Write((byte)0x26); _w.Write((byte)c.Size); break;
                    case Kind.Bit: _w.Write((byte)0x68); _w.Write((byte)1); break;
                    // Every decimal column is announced with precision 38 and a scale taken from
                    // the schema, or else from the largest scale among the values, capped at 18.
                    case Kind.Decimal: _w.Write((byte)0x6A); _w.Write((byte)17); _w.Write((byte)38); _w.Write(c.Scale); break;
                    case Kind.Float: _w.Write((byte)0x6D); _w.Write((byte)8); break;
                    case Kind.DateTime: _w.Write((byte)0x6F); _w.Write((byte)8); break;
                    case Kind.NVarChar: _w.Write((byte)0xE7); _w.Write((ushort)(c.Size * 2)); _w.Write(TdsEndpoint.Collation); break;
                    case Kind.NVarCharMax: _w.Write((byte)0xE7); _w.Write((ushort)0xFFFF); _w.Write(TdsEndpoint.Collation); break;
                }
                BVarChar(c.Name);
            }
            foreach (var row in rows)
            {
                _w.Write((byte)0xD1);
                for (int i = 0; i < columns.Count; i++) Value(columns[i], row[i]);
            }
        }

        private static string Text(object v)
        {
            // Binary values are sent as hexadecimal text in an nvarchar column, where SQL Server
            // would send varbinary.
            if (v is byte[] bytes) return Convert.ToHexString(bytes);
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        private void Value(Column c, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (c.Kind)
            {
                case Kind.Int:
                    if (isNull) { _w.Write((byte)0); return; }
                    _w.Write((byte)c.Size);
                    long l = Convert.ToInt64(v);
                    if (c.Size == 8) _w.Write(l); else if (c.Size == 4) _w.Write((int)l); else if (c.Size == 2) _w.Write((short)l); else _w.Write((byte)l);
                    return;
                case Kind.Bit:
                    if (isNull) { _w.Write((byte)0); return; }
                    _w.Write((byte)1); _w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0));
                    return;
                case Kind.Float:
                    if (isNull) { _w.Write((byte)0); return; }
                    _w.Write((byte)8); _w.Write(Convert.ToDouble(v));
                    return;
                case Kind.DateTime:
                    if (isNull) { _w.Write((byte)0); return; }
                    // The offset of a DateTimeOffset is dropped, and every timestamp goes out as
                    // datetime.
                    var d = v is DateTimeOffset o ? o.DateTime : (DateTime)v;
                    _w.Write((byte)8);
                    _w.Write((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
                    _w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                    return;
                case Kind.Decimal:
                    if (isNull) { _w.Write((byte)0); return; }
                    var value = Math.Round((decimal)v, c.Scale);
                    var bits = decimal.GetBits(value);
                    int scale = (bits[3] >> 16) & 0xFF;
                    var mantissa = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
                    mantissa *= BigInteger.Pow(10, c.Scale - scale);
                    var bytes = mantissa.ToByteArray();
                    _w.Write((byte)17);
                    _w.Write((byte)(value < 0 ? 0 : 1));
                    var sixteen = new byte[16];
                    Buffer.BlockCopy(bytes, 0, sixteen, 0, Math.Min(bytes.Length, 16));
                    _w.Write(sixteen);
                    return;
                case Kind.NVarChar:
                    if (isNull) { _w.Write((ushort)0xFFFF); return; }
                    var s = Encoding.Unicode.GetBytes(Text(v));
                    _w.Write((ushort)s.Length); _w.Write(s);
                    return;
                default:
                    if (isNull) { _w.Write(ulong.MaxValue); return; }
                    var data = Encoding.Unicode.GetBytes(Text(v));
                    _w.Write((ulong)data.Length);
                    if (data.Length > 0) { _w.Write((uint)data.Length); _w.Write(data); }
                    _w.Write((uint)0);
                    return;
            }
        }
    }

    internal sealed class TdsReader
    {
        private readonly byte[] _p;
        private int _at;
        public TdsReader(byte[] payload, int at) { _p = payload; _at = at; }
        public bool End => _at >= _p.Length;
        public byte Byte() { return _p[_at++]; }
        public ushort UShort() { var v = BitConverter.ToUInt16(_p, _at); _at += 2; return v; }
        private byte[] Bytes(int n) { var b = new byte[n]; Buffer.BlockCopy(_p, _at, b, 0, n); _at += n; return b; }
        public string Unicode(int chars) { return Encoding.Unicode.GetString(Bytes(chars * 2)); }

        /// <summary>A parameter's TYPE_INFO and value, as SqlClient sends them.</summary>
        public object TypedValue()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26:
                {
                    Byte(); int len = Byte();
                    if (len == 0) return null;
                    var b = Bytes(len);
                    return len == 8 ? BitConverter.ToInt64(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : len == 2 ? BitConverter.ToInt16(b, 0) : (object)(int)b[0];
                }
                case 0x68: { Byte(); int len = Byte(); return len == 0 ? null : (object)(Byte() != 0); }
                case 0x6D: { Byte(); int len = Byte(); if (len == 0) return null; var b = Bytes(len); return len == 8 ? BitConverter.ToDouble(b, 0) : BitConverter.ToSingle(b, 0); }
                case 0x6A:
                case 0x6C:
                {
                    Byte(); Byte(); int scale = Byte(); int len = Byte();
                    if (len == 0) return null;
                    bool positive = Byte() == 1;
                    var mantissa = new BigInteger(Bytes(len - 1).Concat(new byte[] { 0 }).ToArray());
                    var value = (decimal)mantissa / (decimal)Math.Pow(10, scale);
                    return positive ? value : -value;
                }
                case 0x6F:
                {
                    Byte(); int len = Byte();
                    if (len == 0) return null;
                    if (len == 4) { int days = UShort(); int minutes = UShort(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes); }
                    int d = BitConverter.ToInt32(Bytes(4), 0); uint ticks = BitConverter.ToUInt32(Bytes(4), 0);
                    return new DateTime(1900, 1, 1).AddDays(d).AddMilliseconds(Math.Round(ticks / 0.3));
                }
                case 0x2A:
                {
                    int scale = Byte(); int len = Byte();
                    if (len == 0) return null;
                    var time = Bytes(len - 3); var date = Bytes(3);
                    long t = 0; for (int i = time.Length - 1; i >= 0; i--) t = (t << 8) | time[i];
                    int days = date[0] | (date[1] << 8) | (date[2] << 16);
                    return new DateTime(1, 1, 1).AddDays(days).AddTicks(t * (long)Math.Pow(10, 7 - scale));
                }
                case 0x24: { Byte(); int len = Byte(); return len == 0 ? null : (object)new Guid(Bytes(16)).ToString(); }
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                {
                    int max = UShort(); Bytes(5);
                    bool unicode = type == 0xE7 || type == 0xEF;
                    byte[] data;
                    if (max == 0xFFFF)
                    {
                        ulong total = BitConverter.ToUInt64(Bytes(8), 0);
                        if (total == ulong.MaxValue) return null;
                        var ms = new MemoryStream();
                        while (true) { int chunk = (int)BitConverter.ToUInt32(Bytes(4), 0); if (chunk == 0) break; ms.Write(Bytes(chunk), 0, chunk); }
                        data = ms.ToArray();
                    }
                    else
                    {
                        int len = UShort();
                        if (len == 0xFFFF) return null;
                        data = Bytes(len);
                    }
                    // Non-Unicode strings are always decoded as Latin-1, whatever collation came
                    // with them; SQL Server uses the collation's code page.
                    return unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                }
                case 0xA5:
                {
                    UShort(); int len = UShort();
                    return len == 0xFFFF ? null : Bytes(len);
                }
                // Parameter types other than those above throw here, though SQL Server accepts
                // them.
                default: throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not served");
            }
        }
    }
}
