// A stand-in for SQL Server: one client connection, speaking as much of TDS 7.4 as SqlClient needs.
using System.Buffers.Binary;
using System.Text;
using System.Net.Sockets;
using System.Numerics;

namespace SqlServerStandIn
{
    internal sealed class TdsSession(TdsServer server, TcpClient client)
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

        // Latin1_General, case- and accent-insensitive: LCID 0x0409 with its comparison flags, sort id 0.
        private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x00];

        private Stream _stream;
        private int _packetSize = 4096;
        private Connection _connection;

        public void Run()
        {
            using (client)
            using (_stream = client.GetStream())
            {
                try
                {
                    while (ReadMessage(out var type, out var status, out var payload))
                    {
                        // A pooled connection taken again asks for a reset in its first packet.
                        if ((status & 0x18) != 0)
                        {
                            _connection?.Reset();
                        }

                        switch (type)
                        {
                            case PreLogin:
                                // The pre-login reply is fixed and the client's own pre-login
                                // options are never read. It always answers that encryption is not
                                // supported, where SQL Server can offer encryption.
                                Send(PreLoginResponse());
                                break;
                            case Login7:
                                Login(payload);
                                break;
                            case SqlBatch:
                                SendResults(_connection.ExecuteBatch(Text(payload, AllHeadersLength(payload)), []), false);
                                break;
                            case Rpc:
                                try
                                {
                                    RunRpc(payload);
                                }
                                catch (NotSupportedException ex)
                                {
                                    // A call the stand-in cannot read is refused, not dropped.
                                    SendResults(([], ex), true);
                                }

                                break;
                            case Attention:
                                // An attention only gets its acknowledging DONE and cancels
                                // nothing. Each request here has already been answered in full
                                // before the next message is read.
                                Send(Done(0xFD, DoneAttention, 0, 0));
                                break;
                            case TransactionManager:
                                // Transaction manager requests get a bare DONE, and no transaction
                                // is begun, committed or rolled back. SQL Server carries these out
                                // and reports the transaction in an ENVCHANGE token.
                                Send(Done(0xFD, 0, 0, 0));
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    _connection?.Dispose();
                }
            }
        }

        private bool ReadMessage(out byte type, out byte status, out byte[] payload)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            bool first = true;
            while (true)
            {
                if (!ReadExactly(header))
                {
                    payload = null;
                    return false;
                }

                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }

                var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                if (!ReadExactly(body))
                {
                    payload = null;
                    return false;
                }

                message.Write(body);
                if ((header[1] & 0x01) != 0)
                {
                    payload = message.ToArray();
                    return true;
                }
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }

                read += n;
            }

            return true;
        }

        /// <summary>
        /// Sends a reply split into packets no bigger than the agreed size.
        /// </summary>
        private void Send(byte[] payload)
        {
            int chunk = _packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(chunk, payload.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(offset + length >= payload.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                // Every packet carries the same fixed session id, where SQL Server puts the
                // connection's own id in the header.
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), 51);
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                _stream.Write(packet);
                offset += length;
            }
            while (offset < payload.Length);
        }

        private static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the terminator.
            (byte token, byte[] data)[] options =
            [
                (0x00, [16, 0, 0x03, 0xE8, 0, 0]),
                (0x01, [0x02]),
                (0x02, [0x00]),
                (0x03, []),
                (0x04, [0x00]),
            ];
            var w = new TokenWriter();
            int offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                w.Byte(token).UInt16BigEndian((ushort)offset).UInt16BigEndian((ushort)data.Length);
                offset += data.Length;
            }

            w.Byte(0xFF);
            foreach (var (_, data) in options)
            {
                w.Bytes(data);
            }

            return w.ToArray();
        }

        private void Login(byte[] payload)
        {
            int requestedSize = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8));
            string database = Text(payload, BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(68)), BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(70)));
            // Any login name and password are accepted, since none are read from the payload; SQL
            // Server checks them and refuses a bad login.
            _connection = new Connection(server.GetDatabase(database));
            int packetSize = Math.Clamp(requestedSize, 512, 32767);

            var w = new TokenWriter();
            w.EnvChange(1, TokenWriter.BVarChar(_connection.DatabaseName), TokenWriter.BVarChar("master"));
            w.EnvChange(7, [(byte)Collation.Length, .. Collation], [0]);
            w.EnvChange(4, TokenWriter.BVarChar(packetSize.ToString()), TokenWriter.BVarChar("4096"));
            // The login acknowledgement names a fixed TDS version and server version, whatever
            // version the client asked for.
            var ack = new TokenWriter().Byte(1).Bytes([0x74, 0x00, 0x00, 0x04]).Bytes(TokenWriter.BVarChar("SQL Server stand-in")).Bytes([16, 0, 0x03, 0xE8]).ToArray();
            w.Byte(0xAD).UInt16((ushort)ack.Length).Bytes(ack);
            w.Bytes(Done(0xFD, 0, 0, 0));
            Send(w.ToArray());
            _packetSize = packetSize;
        }

        private void RunRpc(byte[] payload)
        {
            var reader = new ParameterReader(payload, AllHeadersLength(payload));
            var name = reader.ProcedureName();
            var parameters = reader.Parameters();
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                SendResults(_connection.ExecuteBatch((string)parameters[0].Value, parameters.Skip(2).ToList()), true);
            }
            else
            {
                SendResults(_connection.ExecuteProcedure(name, parameters), true);
            }
        }

        /// <summary>
        /// Writes each statement's rows and count; a batch ends in DONE, a call in RETURNSTATUS and
        /// DONEPROC. An error ends the reply with an ERROR token.
        /// </summary>
        private void SendResults((List<Result> results, Exception error) outcome, bool procedure)
        {
            var w = new TokenWriter();
            var (results, error) = outcome;
            for (int i = 0; i < results.Count; i++)
            {
                var result = results[i];
                if (result.Columns != null)
                {
                    WriteRows(w, result);
                }

                bool last = !procedure && error == null && i == results.Count - 1;
                w.Bytes(Done(procedure ? (byte)0xFF : (byte)0xFD, (ushort)((last ? 0 : DoneMore) | (result.HasCount ? DoneCount : 0)), result.Command, result.RowCount));
            }

            if (error != null)
            {
                // Every error goes out with the number 50000, state 1 and severity 16, whatever
                // failed; SQL Server sends the number of the actual error.
                var message = new TokenWriter().Int32(50000).Byte(1).Byte(16).USVarChar(error.Message)
                    .Bytes(TokenWriter.BVarChar("standin")).Bytes(TokenWriter.BVarChar("")).Int32(1).ToArray();
                w.Byte(0xAA).UInt16((ushort)message.Length).Bytes(message);
            }

            if (procedure)
            {
                w.Byte(0x79).Int32(error == null ? 0 : -6);
                w.Bytes(Done(0xFE, error == null ? (ushort)0 : DoneError, 0, 0));
            }
            else if (error != null || results.Count == 0)
            {
                w.Bytes(Done(0xFD, error == null ? (ushort)0 : DoneError, 0, 0));
            }

            Send(w.ToArray());
        }

        private static void WriteRows(TokenWriter w, Result result)
        {
            w.Byte(0x81).UInt16((ushort)result.Columns.Count);
            foreach (var column in result.Columns)
            {
                // Every column is described as nullable. Decimals always get precision 38 and
                // nvarchar a fixed length, where SQL Server reports each column's declared
                // nullability, precision and length.
                w.Int32(0).UInt16(0x0001);
                switch (column.Kind)
                {
                    case ColumnKind.TinyInt: w.Byte(0x26).Byte(1); break;
                    case ColumnKind.SmallInt: w.Byte(0x26).Byte(2); break;
                    case ColumnKind.Int: w.Byte(0x26).Byte(4); break;
                    case ColumnKind.BigInt: w.Byte(0x26).Byte(8); break;
                    case ColumnKind.Bit: w.Byte(0x68).Byte(1); break;
                    case ColumnKind.Float: w.Byte(0x6D).Byte(8); break;
                    case ColumnKind.Decimal: w.Byte(0x6A).Byte(17).Byte(38).Byte((byte)column.Scale); break;
                    case ColumnKind.DateTime: w.Byte(0x6F).Byte(8); break;
                    case ColumnKind.Guid: w.Byte(0x24).Byte(16); break;
                    case ColumnKind.NVarChar: w.Byte(0xE7).UInt16(8000).Bytes(Collation); break;
                    case ColumnKind.NVarCharMax: w.Byte(0xE7).UInt16(0xFFFF).Bytes(Collation); break;
                }

                w.Bytes(TokenWriter.BVarChar(column.Name));
            }

            foreach (var row in result.Rows)
            {
                w.Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    WriteValue(w, result.Columns[i], row[i]);
                }
            }
        }

        private static void WriteValue(TokenWriter w, ResultColumn column, object value)
        {
            if (value == null)
            {
                switch (column.Kind)
                {
                    case ColumnKind.NVarChar: w.UInt16(0xFFFF); break;
                    case ColumnKind.NVarCharMax: w.UInt64(ulong.MaxValue); break;
                    default: w.Byte(0); break;
                }

                return;
            }

            switch (column.Kind)
            {
                case ColumnKind.TinyInt: w.Byte(1).Byte((byte)(long)value); break;
                case ColumnKind.SmallInt: w.Byte(2).UInt16((ushort)(short)(long)value); break;
                case ColumnKind.Int: w.Byte(4).Int32((int)(long)value); break;
                case ColumnKind.BigInt: w.Byte(8).UInt64((ulong)(long)value); break;
                case ColumnKind.Bit: w.Byte(1).Byte((bool)value ? (byte)1 : (byte)0); break;
                case ColumnKind.Float: w.Byte(8).UInt64((ulong)BitConverter.DoubleToInt64Bits((double)value)); break;
                case ColumnKind.Decimal:
                    var d = Math.Round((decimal)value, column.Scale);
                    var magnitude = new BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, column.Scale));
                    var bytes = new byte[16];
                    magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
                    w.Byte(17).Byte(d < 0 ? (byte)0 : (byte)1).Bytes(bytes);
                    break;
                case ColumnKind.DateTime:
                    var dt = (DateTime)value;
                    var ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300m / TimeSpan.TicksPerSecond);
                    var days = (dt.Date - new DateTime(1900, 1, 1)).Days + (int)(ticks / (300L * 86400));
                    w.Byte(8).Int32(days).Int32((int)(ticks % (300L * 86400)));
                    break;
                case ColumnKind.Guid: w.Byte(16).Bytes(((Guid)value).ToByteArray()); break;
                case ColumnKind.NVarChar:
                    var text = Encoding.Unicode.GetBytes((string)value);
                    w.UInt16((ushort)text.Length).Bytes(text);
                    break;
                case ColumnKind.NVarCharMax:
                    var data = Encoding.Unicode.GetBytes((string)value);
                    w.UInt64((ulong)data.Length);
                    if (data.Length > 0)
                    {
                        w.Int32(data.Length).Bytes(data);
                    }

                    w.Int32(0);
                    break;
            }
        }

        private static byte[] Done(byte token, ushort status, ushort command, long count)
        {
            return new TokenWriter().Byte(token).UInt16(status).UInt16(command).UInt64((ulong)count).ToArray();
        }

        private static int AllHeadersLength(byte[] payload)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(payload);
        }

        private static string Text(byte[] payload, int offset, int chars = -1)
        {
            return Encoding.Unicode.GetString(payload, offset, chars < 0 ? payload.Length - offset : chars * 2);
        }
    }

    /// <summary>
    /// Builds tokens: little-endian numbers and the TDS string forms.
    /// </summary>
    internal sealed class TokenWriter
    {
        private readonly MemoryStream _buffer = new();

        public TokenWriter Byte(byte value) { _buffer.WriteByte(value); return this; }

        public TokenWriter Bytes(byte[] value) { _buffer.Write(value); return this; }

        public TokenWriter UInt16(ushort value) => Number(value, 2);

        public TokenWriter Int32(int value) => Number((uint)value, 4);

        public TokenWriter UInt64(ulong value) => Number(value, 8);

        public TokenWriter UInt16BigEndian(ushort value) => Byte((byte)(value >> 8)).Byte((byte)value);

        /// <summary>
        /// A text with a two-byte length in characters.
        /// </summary>
        public TokenWriter USVarChar(string value) => UInt16((ushort)value.Length).Bytes(Encoding.Unicode.GetBytes(value));

        /// <summary>
        /// A text with a one-byte length in characters.
        /// </summary>
        public static byte[] BVarChar(string value) => [(byte)value.Length, .. Encoding.Unicode.GetBytes(value)];

        public TokenWriter EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            return Byte(0xE3).UInt16((ushort)(1 + newValue.Length + oldValue.Length)).Byte(type).Bytes(newValue).Bytes(oldValue);
        }

        public byte[] ToArray() => _buffer.ToArray();

        private TokenWriter Number(ulong value, int size)
        {
            for (int i = 0; i < size; i++)
            {
                _buffer.WriteByte((byte)(value >> (8 * i)));
            }

            return this;
        }
    }
}
