// A stand-in for SQL Server: reads the procedure name and typed parameters of a TDS RPC request.
using System.Buffers.Binary;
using System.Text;
using System.Numerics;

namespace SqlServerStandIn
{
    /// <summary>
    /// A parameter of a call: its name with the @, and its value as a CLR value or null.
    /// </summary>
    internal sealed record Parameter(string Name, object Value);

    internal sealed class ParameterReader(byte[] payload, int offset)
    {
        private int _p = offset;

        public string ProcedureName()
        {
            int length = UInt16();
            string name;
            if (length == 0xFFFF)
            {
                int id = UInt16();
                // Only the id of sp_executesql is known; other ids SQL Server accepts, such as
                // those of sp_prepare and sp_execute, throw here.
                name = id == 10 ? "sp_executesql" : throw new NotSupportedException($"Procedure id {id} is not supported");
            }
            else
            {
                name = Unicode(length * 2);
            }

            _p += 2; // option flags
            return name;
        }

        public List<Parameter> Parameters()
        {
            var parameters = new List<Parameter>();
            while (_p < payload.Length && payload[_p] != 0x80 && payload[_p] != 0xFF)
            {
                string name = Unicode(payload[_p++] * 2);
                // A parameter sent with the default-value flag (a null value) is not supplied.
                bool supplied = (payload[_p++] & 0x02) == 0;
                var value = Value();
                if (supplied)
                {
                    parameters.Add(new Parameter(name, value));
                }
            }

            return parameters;
        }

        private object Value()
        {
            byte type = payload[_p++];
            switch (type)
            {
                case 0x26: // INTN
                {
                    _p++;
                    int length = payload[_p++];
                    long value = length switch
                    {
                        0 => 0,
                        1 => payload[_p],
                        2 => BinaryPrimitives.ReadInt16LittleEndian(payload.AsSpan(_p)),
                        4 => BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(_p)),
                        _ => BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(_p)),
                    };
                    _p += length;
                    return length == 0 ? null : value;
                }
                case 0x68: // BITN
                {
                    _p++;
                    int length = payload[_p++];
                    _p += length;
                    return length == 0 ? null : payload[_p - 1] != 0;
                }
                case 0x6D: // FLTN
                {
                    _p++;
                    int length = payload[_p++];
                    _p += length;
                    return length switch
                    {
                        0 => null,
                        4 => (double)BinaryPrimitives.ReadSingleLittleEndian(payload.AsSpan(_p - 4)),
                        _ => BinaryPrimitives.ReadDoubleLittleEndian(payload.AsSpan(_p - 8)),
                    };
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    _p += 2;
                    int scale = payload[_p++];
                    int length = payload[_p++];
                    if (length == 0)
                    {
                        return null;
                    }

                    bool positive = payload[_p] == 1;
                    var magnitude = new BigInteger(payload.AsSpan(_p + 1, length - 1), isUnsigned: true);
                    _p += length;
                    // SQL Server decimals reach 38 digits, but a magnitude beyond the range of
                    // .NET decimal, about 29 digits, throws here.
                    var value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                    return positive ? value : -value;
                }
                case 0x6F: // DATETIMN
                {
                    _p++;
                    int length = payload[_p++];
                    _p += length;
                    if (length == 0)
                    {
                        return null;
                    }

                    var start = new DateTime(1900, 1, 1);
                    if (length == 4)
                    {
                        return start.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(_p - 4)))
                            .AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(_p - 2)));
                    }

                    var days = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(_p - 8));
                    var ticks = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(_p - 4));
                    return start.AddDays(days).AddTicks((long)Math.Round(ticks * (decimal)TimeSpan.TicksPerSecond / 300));
                }
                case 0x24: // GUID
                {
                    _p++;
                    int length = payload[_p++];
                    _p += length;
                    return length == 0 ? null : new Guid(payload.AsSpan(_p - 16, 16));
                }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // VARCHAR
                case 0xAF: // CHAR
                {
                    int maxLength = UInt16();
                    _p += 5; // collation
                    var bytes = maxLength == 0xFFFF ? Plp() : Short();
                    if (bytes == null)
                    {
                        return null;
                    }

                    // Char and varchar bytes are read as Latin-1 whatever collation was sent,
                    // where SQL Server uses that collation's code page.
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                case 0xA5: // VARBINARY
                case 0xAD: // BINARY
                    return UInt16() == 0xFFFF ? Plp() : Short();
                case 0x63: // NTEXT
                case 0x23: // TEXT
                {
                    _p += 4 + 5; // maximum length, collation
                    int length = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(_p));
                    _p += 4;
                    if (length < 0)
                    {
                        return null;
                    }

                    _p += length;
                    return type == 0x63 ? Encoding.Unicode.GetString(payload, _p - length, length) : Encoding.Latin1.GetString(payload, _p - length, length);
                }
                default:
                    // Types SQL Server takes, such as money, date, time, datetime2 and
                    // datetimeoffset, are not read here and throw.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
            }
        }

        private byte[] Short()
        {
            int length = UInt16();
            if (length == 0xFFFF)
            {
                return null;
            }

            _p += length;
            return payload.AsSpan(_p - length, length).ToArray();
        }

        /// <summary>
        /// A value sent in chunks: its total length, then chunks until one of length 0.
        /// </summary>
        private byte[] Plp()
        {
            if (BinaryPrimitives.ReadUInt64LittleEndian(payload.AsSpan(_p)) == ulong.MaxValue)
            {
                _p += 8;
                return null;
            }

            _p += 8;
            var data = new MemoryStream();
            int chunk;
            while ((chunk = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(_p))) != 0)
            {
                data.Write(payload, _p + 4, chunk);
                _p += 4 + chunk;
            }

            _p += 4;
            return data.ToArray();
        }

        private int UInt16()
        {
            _p += 2;
            return BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(_p - 2));
        }

        private string Unicode(int bytes)
        {
            _p += bytes;
            return Encoding.Unicode.GetString(payload, _p - bytes, bytes);
        }
    }
}
