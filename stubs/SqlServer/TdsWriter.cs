// Stand-in for SQL Server, not SQL Server itself: the tokens of its TDS 7.4 answers.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// A column or parameter as TDS sends it: every type in its nullable form, strings, binary
    /// and xml as PLP (max) values.
    /// </summary>
    internal sealed class Column
    {
        public const byte IntN = 0x26, BitN = 0x68, DecimalN = 0x6A, FltN = 0x6D, DateTimeN = 0x6F, GuidN = 0x24,
            NVarChar = 0xE7, VarBinary = 0xA5, Xml = 0xF1;

        public string Name;
        public byte Type;
        public byte Size;
        public byte Scale;

        /// <summary>
        /// From the declared type name (SQL Server's names), else from the storage class that
        /// SQLite reports or the values; decimals take the largest scale among the values.
        /// </summary>
        public static Column Describe(string name, string declared, IEnumerable<object> values)
        {
            string type = (declared ?? "").ToLowerInvariant();
            var column = new Column { Name = name, Type = NVarChar, Size = 8 };
            if (type.Contains("int"))
            {
                column.Type = IntN;
                column.Size = (byte)(type == "tinyint" ? 1 : type == "smallint" ? 2 : type == "int" ? 4 : 8);
            }
            else if (type == "bit")
            {
                column.Type = BitN;
                column.Size = 1;
            }
            else if (type == "decimal" || type == "numeric" || type.Contains("money"))
            {
                column.Type = DecimalN;
                column.Scale = values.Where(v => v != null && v != DBNull.Value)
                    .Select(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture).Scale).DefaultIfEmpty().Max();
            }
            else if (type == "float" || type == "real")
            {
                column.Type = FltN;
            }
            else if (type.Contains("date"))
            {
                column.Type = DateTimeN;
            }
            else if (type == "uniqueidentifier")
            {
                column.Type = GuidN;
                column.Size = 16;
            }
            else if (type.Contains("binary") || type == "blob" || type == "image")
            {
                column.Type = VarBinary;
            }
            else if (type == "xml")
            {
                column.Type = Xml;
            }

            return column;
        }
    }

    /// <summary>
    /// Writes the tokens of one answer; the session sends them in packets.
    /// </summary>
    internal sealed class TdsWriter : BinaryWriter
    {
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        public const int More = 0x01, Failed = 0x02, Count = 0x10, Attention = 0x20;
        private const int Select = 0xC1;

        // SQL_Latin1_General_CP1_CI_AS.
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        public TdsWriter() : base(new MemoryStream()) { }

        public byte[] ToArray() { return ((MemoryStream)BaseStream).ToArray(); }

        #region Tokens

        public void DoneToken(byte token, int status, long count, int command = 0)
        {
            Write(token);
            Write((ushort)status);
            Write((ushort)command);
            Write(count);
        }

        public void Result(IList<Column> columns, IList<object[]> rows, byte done)
        {
            Write((byte)0x81);
            Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                Write(0);
                // SQL Server clears this nullable flag for NOT NULL columns, whereas this stub
                // marks every column nullable.
                Write((ushort)1); // nullable
                TypeInfo(column);
                Chars(column.Name);
            }

            foreach (object[] row in rows)
            {
                Write((byte)0xD1);
                for (int i = 0; i < columns.Count; i++)
                {
                    Value(columns[i], row[i]);
                }
            }

            DoneToken(done, More | Count, rows.Count, Select);
        }

        public void ReturnStatus(int status)
        {
            Write((byte)0x79);
            Write(status);
        }

        public void ReturnValue(int ordinal, Column column, object value)
        {
            Write((byte)0xAC);
            Write((ushort)ordinal);
            Chars(column.Name);
            Write((byte)1); // output parameter
            Write(0);
            Write((ushort)1);
            TypeInfo(column);
            Value(column, value);
        }

        public void Error(string message)
        {
            Token(0xAA, w =>
            {
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                w.Chars("SqlServerStandIn");
                w.Chars("");
                w.Write(1);
            });
        }

        /// <summary>
        /// The values come with their one-byte length prefix.
        /// </summary>
        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, w =>
            {
                w.Write(type);
                w.Write(newValue);
                w.Write(oldValue);
            });
        }

        public void LoginAck()
        {
            Token(0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                // SQL Server reports its own product name and actual version here, whereas this
                // stub sends a fixed name and a fixed version.
                w.Chars("SQL Server stand-in");
                w.Write(new byte[] { 16, 0, 0, 0 });
            });
        }

        #endregion

        #region Parts

        /// <summary>
        /// B_VARCHAR: a length in characters, then UTF-16.
        /// </summary>
        public void Chars(string text)
        {
            Write(Prefixed(text));
        }

        public static byte[] Prefixed(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        public static byte[] Prefixed(byte[] bytes)
        {
            return new[] { (byte)bytes.Length }.Concat(bytes).ToArray();
        }

        private void Token(byte token, Action<TdsWriter> body)
        {
            using (var inner = new TdsWriter())
            {
                body(inner);
                byte[] bytes = inner.ToArray();
                Write(token);
                Write((ushort)bytes.Length);
                Write(bytes);
            }
        }

        private void TypeInfo(Column column)
        {
            Write(column.Type);
            switch (column.Type)
            {
                case Column.NVarChar:
                    // This stub sends every string as nvarchar(max) with PLP chunks. SQL Server
                    // describes a declared nvarchar(50) with a maximum of 100 bytes and sends its
                    // values with a short length prefix.
                    Write(ushort.MaxValue);
                    Write(Collation);
                    break;
                case Column.VarBinary:
                    Write(ushort.MaxValue);
                    break;
                case Column.Xml:
                    Write((byte)0); // no schema
                    break;
                case Column.DecimalN:
                    Write((byte)17);
                    Write((byte)38);
                    Write(column.Scale);
                    break;
                default:
                    Write(column.Size);
                    break;
            }
        }

        private void Value(Column column, object value)
        {
            bool plp = column.Type == Column.NVarChar || column.Type == Column.VarBinary || column.Type == Column.Xml;
            if (value == null || value == DBNull.Value)
            {
                if (plp)
                {
                    Write(ulong.MaxValue);
                }
                else
                {
                    Write((byte)0);
                }

                return;
            }

            IFormatProvider invariant = CultureInfo.InvariantCulture;
            switch (column.Type)
            {
                case Column.IntN:
                    Write(column.Size);
                    Write(BitConverter.GetBytes(Convert.ToInt64(value, invariant)), 0, column.Size);
                    break;
                case Column.BitN:
                    Write((byte)1);
                    Write(Convert.ToBoolean(value, invariant));
                    break;
                case Column.DecimalN:
                    SqlDecimal number = SqlDecimal.ConvertToPrecScale(Convert.ToDecimal(value, invariant), 38, column.Scale);
                    Write((byte)17);
                    Write(number.IsPositive);
                    foreach (int part in number.Data)
                    {
                        Write(part);
                    }
                    break;
                case Column.FltN:
                    Write((byte)8);
                    Write(Convert.ToDouble(value, invariant));
                    break;
                case Column.DateTimeN:
                    DateTime time = Convert.ToDateTime(value, invariant);
                    Write((byte)8);
                    Write((time.Date - Epoch).Days);
                    Write((int)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3)); // 1/300 s
                    break;
                case Column.GuidN:
                    Write((byte)16);
                    Write((value is Guid ? (Guid)value : value is byte[] ? new Guid((byte[])value) : Guid.Parse(value.ToString())).ToByteArray());
                    break;
                default:
                    byte[] bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, invariant));
                    Write((ulong)bytes.Length);
                    if (bytes.Length > 0)
                    {
                        Write(bytes.Length);
                        Write(bytes);
                    }
                    Write(0); // last chunk
                    break;
            }
        }

        #endregion
    }
}
