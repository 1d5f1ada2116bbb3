// Stand-in for SQL Server: the TDS encoding of the types, tokens and values that the stand-in
// reads from SqlClient and writes back to it (MS-TDS).
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A result column, a parameter or a bulk-load column: its TDS type and name.</summary>
sealed class Column
{
    public const byte IntN = 0x26, BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D, DateTimeN = 0x6F,
        Guid = 0x24, NVarChar = 0xE7, VarBinary = 0xA5, NText = 0x63, Xml = 0xF1;

    public string Name = "";
    public byte Type;
    public int Length;
    public byte Scale;

    public bool Plp => Type == Xml || (Type == NVarChar || Type == VarBinary) && Length == 0xFFFF;

    /// <summary>
    /// The SQL Server type that carries values of a PostgreSQL column read as this .NET type; a
    /// numeric's scale is the declared one, else the largest of its values.
    /// </summary>
    public static Column For(string name, Type type, int? scale, IEnumerable<object> values)
    {
        var column = new Column { Name = name, Type = NVarChar, Length = 0xFFFF };
        if (type == typeof(byte)) (column.Type, column.Length) = (IntN, 1);
        else if (type == typeof(short)) (column.Type, column.Length) = (IntN, 2);
        else if (type == typeof(int)) (column.Type, column.Length) = (IntN, 4);
        else if (type == typeof(long)) (column.Type, column.Length) = (IntN, 8);
        else if (type == typeof(bool)) (column.Type, column.Length) = (BitN, 1);
        else if (type == typeof(float)) (column.Type, column.Length) = (FltN, 4);
        else if (type == typeof(double)) (column.Type, column.Length) = (FltN, 8);
        else if (type == typeof(DateTime) || type == typeof(DateOnly)) (column.Type, column.Length) = (DateTimeN, 8);
        else if (type == typeof(System.Guid)) (column.Type, column.Length) = (Guid, 16);
        else if (type == typeof(byte[])) column.Type = VarBinary;
        else if (type == typeof(decimal))
        {
            (column.Type, column.Length) = (DecimalN, 17);
            column.Scale = (byte)(scale ?? values.OfType<decimal>().Select(d => (int)d.Scale).DefaultIfEmpty(0).Max());
        }
        return column;
    }
}

/// <summary>Builds the tokens of one response message.</summary>
sealed class TdsWriter
{
    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);

    readonly MemoryStream stream = new MemoryStream();

    public byte[] ToArray() => stream.ToArray();
    public void Byte(int value) => stream.WriteByte((byte)value);
    public void Bytes(byte[] value) => stream.Write(value);
    public void UShort(int value) { Byte(value); Byte(value >> 8); }
    public void Int(int value) => Bytes(BitConverter.GetBytes(value));
    public void Long(long value) => Bytes(BitConverter.GetBytes(value));
    public void BVarChar(string value) { Byte(value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

    /// <summary>A token whose body follows a 2-byte length.</summary>
    public void Token(int token, Action<TdsWriter> body)
    {
        var inner = new TdsWriter();
        body(inner);
        byte[] bytes = inner.ToArray();
        Byte(token);
        UShort(bytes.Length);
        Bytes(bytes);
    }

    public void EnvChange(int type, string newValue, string oldValue) =>
        Token(0xE3, w => { w.Byte(type); w.BVarChar(newValue); w.BVarChar(oldValue); });

    public void EnvChange(int type, byte[] newValue, byte[] oldValue) =>
        Token(0xE3, w => { w.Byte(type); w.Byte(newValue.Length); w.Bytes(newValue); w.Byte(oldValue.Length); w.Bytes(oldValue); });

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
    public void Done(int token, int status, int command, long rows)
    {
        Byte(token);
        UShort(status);
        UShort(command);
        Long(rows);
    }

    public void Error(int number, byte severity, string message) => Token(0xAA, w =>
    {
        w.Int(number);
        // Error state and line number are always 1, the server name is always StandIn and the
        // procedure name is empty here, whereas SQL Server sends the error's own state, its
        // instance name and the line of the batch that failed.
        w.Byte(1);
        w.Byte(severity);
        w.UShort(message.Length);
        w.Bytes(Encoding.Unicode.GetBytes(message));
        w.BVarChar("StandIn");
        w.BVarChar("");
        w.Int(1);
    });

    public void TypeInfo(Column column)
    {
        Byte(column.Type);
        switch (column.Type)
        {
            // Precision always goes out as 38 and only the scale comes from the column, where SQL
            // Server sends the column's declared precision.
            case Column.DecimalN: Byte(17); Byte(38); Byte(column.Scale); break;
            // Every nvarchar column carries the one collation above, whatever the source column's
            // own, while SQL Server sends each column's actual collation.
            case Column.NVarChar: UShort(column.Length); Bytes(Collation); break;
            case Column.VarBinary: UShort(column.Length); break;
            case Column.Xml: Byte(0); break;
            default: Byte(column.Length); break;
        }
    }

    public void ColMetaData(IList<Column> columns)
    {
        Byte(0x81);
        UShort(columns.Count);
        foreach (Column column in columns)
        {
            Int(0);
            UShort(0x0009);
            TypeInfo(column);
            BVarChar(column.Name);
        }
    }

    public void Value(Column column, object value)
    {
        if (value == null || value is DBNull)
        {
            if (column.Plp) Long(-1); else Byte(0);
            return;
        }
        switch (column.Type)
        {
            case Column.IntN:
                Byte(column.Length);
                long number = Convert.ToInt64(value);
                for (int i = 0; i < column.Length; i++) Byte((int)(number >> (8 * i)));
                break;
            case Column.BitN: Byte(1); Byte((bool)value ? 1 : 0); break;
            case Column.FltN:
                Byte(column.Length);
                Bytes(column.Length == 4 ? BitConverter.GetBytes(Convert.ToSingle(value)) : BitConverter.GetBytes(Convert.ToDouble(value)));
                break;
            case Column.DecimalN:
                int[] bits = decimal.GetBits((decimal)value);
                var magnitude = (new BigInteger((uint)bits[2]) << 64) | (new BigInteger((uint)bits[1]) << 32) | (uint)bits[0];
                magnitude *= BigInteger.Pow(10, column.Scale - ((bits[3] >> 16) & 0xFF));
                byte[] digits = new byte[16];
                magnitude.ToByteArray(isUnsigned: true).CopyTo(digits, 0);
                Byte(17);
                Byte(bits[3] < 0 ? 0 : 1);
                Bytes(digits);
                break;
            case Column.DateTimeN:
                // A DateOnly goes out as a datetime at midnight, where SQL Server sends a date
                // column with its own date type.
                DateTime time = value is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : (DateTime)value;
                Byte(8);
                Int((time.Date - Epoch).Days);
                // A time that rounds to a full day is capped at 25,919,999 three-hundredths, one
                // below the 25,920,000 in a day, where SQL Server's datetime rounds such a time up
                // to midnight of the next day.
                Int((int)Math.Min(Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond), 25919999));
                break;
            case Column.Guid: Byte(16); Bytes(((Guid)value).ToByteArray()); break;
            default:
                byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                Long(data.Length);
                if (data.Length > 0) { Int(data.Length); Bytes(data); }
                Int(0);
                break;
        }
    }
}

/// <summary>Reads the fields of a client message.</summary>
sealed class TdsReader
{
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    readonly byte[] data;
    public int Pos;

    public TdsReader(byte[] data) { this.data = data; }

    public bool More => Pos < data.Length;
    public byte Peek => data[Pos];
    public int Byte() => data[Pos++];
    public int UShort() { int value = BitConverter.ToUInt16(data, Pos); Pos += 2; return value; }
    public int Int() { int value = BitConverter.ToInt32(data, Pos); Pos += 4; return value; }
    public long Long() { long value = BitConverter.ToInt64(data, Pos); Pos += 8; return value; }
    public byte[] Bytes(int count) { byte[] value = data.AsSpan(Pos, count).ToArray(); Pos += count; return value; }
    public string Chars(int count) => Encoding.Unicode.GetString(Bytes(count * 2));
    public string BVarChar() => Chars(Byte());

    public Column TypeInfo()
    {
        var column = new Column { Type = (byte)Byte() };
        switch (column.Type)
        {
            case Column.DecimalN:
            case Column.NumericN:
                column.Length = Byte(); Byte(); column.Scale = (byte)Byte(); break;
            case Column.NVarChar: column.Length = UShort(); Pos += 5; break;
            case Column.VarBinary: column.Length = UShort(); break;
            case Column.NText: column.Length = Int(); Pos += 5; break;
            case Column.IntN:
            case Column.BitN:
            case Column.FltN:
            case Column.DateTimeN:
            case Column.Guid:
                column.Length = Byte(); break;
            default: throw new NotSupportedException("TDS type 0x" + column.Type.ToString("X2") + " is not served by the stand-in");
        }
        return column;
    }

    public object Value(Column column)
    {
        byte[] bytes;
        if (column.Plp)
        {
            if (Long() == -1) return DBNull.Value;
            var plp = new MemoryStream();
            for (int chunk = Int(); chunk > 0; chunk = Int()) plp.Write(Bytes(chunk));
            bytes = plp.ToArray();
        }
        else
        {
            int length = column.Type switch { Column.NVarChar or Column.VarBinary => UShort(), Column.NText => Int(), _ => Byte() };
            if (length == 0 && column.Type != Column.NVarChar && column.Type != Column.VarBinary || length == 0xFFFF || length == -1) return DBNull.Value;
            bytes = Bytes(length);
        }
        switch (column.Type)
        {
            case Column.IntN:
                return bytes.Length switch { 1 => (short)bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => (object)BitConverter.ToInt64(bytes) };
            case Column.BitN: return bytes[0] != 0;
            case Column.FltN: return bytes.Length == 4 ? BitConverter.ToSingle(bytes) : (object)BitConverter.ToDouble(bytes);
            case Column.DateTimeN:
                return Epoch.AddDays(BitConverter.ToInt32(bytes)).AddTicks((long)Math.Round(BitConverter.ToUInt32(bytes, 4) * TimeSpan.TicksPerSecond / 300.0));
            case Column.Guid: return new Guid(bytes);
            case Column.DecimalN:
            case Column.NumericN:
                var magnitude = new BigInteger(bytes.AsSpan(1), isUnsigned: true);
                decimal number = (decimal)magnitude / (decimal)BigInteger.Pow(10, column.Scale);
                return bytes[0] == 0 ? -number : number;
            case Column.VarBinary: return bytes;
            default: return Encoding.Unicode.GetString(bytes);
        }
    }
}
