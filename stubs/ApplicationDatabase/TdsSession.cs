// Part of the application database stand-in: one client connection speaking TDS 7.4 (PRELOGIN without encryption,
// LOGIN7, then RPC requests that name a stored procedure with typed parameters).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ApplicationDatabase
{
    /// <summary>
    /// Runs one client connection. Run reads whole TDS messages, joining packets until one carries
    /// the end-of-message bit, and answers each with a single reply that WriteMessage splits into
    /// packets of the size agreed at login. PRELOGIN and LOGIN7 set up the session. Each RPC
    /// request is parsed into a procedure name and typed parameters and run through the shared
    /// Database. The reply carries the result sets, return status and output parameters as TDS
    /// tokens.
    /// </summary>
    internal class TdsSession
    {
        #region Declarations

        private const byte PacketSqlBatch = 0x01, PacketRpc = 0x03, PacketReply = 0x04, PacketAttention = 0x06;
        private const byte PacketLogin7 = 0x10, PacketPrelogin = 0x12;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        private TcpClient client;
        private NetworkStream stream;
        private Database database;
        private int packetSize = 4096;

        #endregion

        public TdsSession(TcpClient client, Database database)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.database = database;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while (this.ReadMessage(out type, out message))
                {
                    switch (type)
                    {
                        case PacketPrelogin: this.WriteMessage(Prelogin()); break;
                        case PacketLogin7: this.WriteMessage(this.Login(message)); break;
                        case PacketRpc: this.WriteMessage(this.Rpc(message)); break;
                        case PacketAttention: this.WriteMessage(new TokenWriter().Done(0xFD, 0x0020, 0, 0).ToArray()); break;
                        // SQL batches and any other unrecognised message types get an error and
                        // are not run, unlike SQL Server. The number 2812 is the one SQL Server
                        // uses for a stored procedure it cannot find.
                        case PacketSqlBatch:
                        default:
                            this.WriteMessage(new TokenWriter().Error(2812, "This stand-in only executes stored procedures (RPC requests).", "")
                                .Done(0xFD, 0x0002, 0, 0).ToArray());
                            break;
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Console.WriteLine("Session ended by an error: " + ex); }
            finally { this.client.Close(); }
        }

        #region Packets

        private bool ReadMessage(out byte type, out byte[] message)
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!this.ReadExactly(header, 8))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!this.ReadExactly(body, body.Length))
                {
                    message = null;
                    return false;
                }
                payload.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    message = payload.ToArray();
                    return true;
                }
            }
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = this.stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private void WriteMessage(byte[] message)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(this.packetSize - 8, message.Length - offset);
                bool last = offset + chunk == message.Length;
                byte[] packet = new byte[chunk + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(message, offset, packet, 8, chunk);
                this.stream.Write(packet, 0, packet.Length);
                offset += chunk;
            }
            while (offset < message.Length);
        }

        #endregion

        #region Login

        private static byte[] Prelogin()
        {
            // VERSION 11.0.3000, ENCRYPTION not supported, INSTOPT matched, MARS off.
            byte[][] options = { new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            MemoryStream reply = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.WriteByte(tokens[i]);
                reply.WriteByte((byte)(offset >> 8));
                reply.WriteByte((byte)offset);
                reply.WriteByte(0);
                reply.WriteByte((byte)options[i].Length);
                offset += options[i].Length;
            }
            reply.WriteByte(0xFF);
            foreach (byte[] option in options)
            {
                reply.Write(option, 0, option.Length);
            }
            return reply.ToArray();
        }

        /// <summary>
        /// Any login is accepted without checking the user name, password or requested database,
        /// unlike SQL Server, which authenticates the client first.
        /// </summary>
        private byte[] Login(byte[] login7)
        {
            int requested = BitConverter.ToInt32(login7, 8);
            if (requested >= 512 && requested <= 32767)
            {
                this.packetSize = requested;
            }
            TokenWriter reply = new TokenWriter();
            reply.EnvChange(1, "Security", "master");
            reply.EnvChangeBytes(7, Collation);
            reply.LoginAck();
            reply.EnvChange(4, this.packetSize.ToString(), "4096");
            reply.Done(0xFD, 0, 0, 0);
            return reply.ToArray();
        }

        #endregion

        #region Remote procedure calls

        private byte[] Rpc(byte[] message)
        {
            Reader reader = new Reader(message);
            reader.Skip((int)reader.UInt32() - 4);
            int nameLength = reader.UInt16();
            if (nameLength == 0xFFFF)
            {
                return new TokenWriter().Error(2812, "Special procedure ids are not supported by this stand-in.", "").Done(0xFE, 0x0002, 0, 0).ToArray();
            }
            string procedure = reader.Unicode(nameLength);
            reader.UInt16();

            List<Parameter> parameters = new List<Parameter>();
            // The loop stops at the 0x80 or 0xFF separator of a batched RPC, so only the first
            // procedure in such a message runs, while SQL Server runs each of them.
            while (!reader.End && reader.Peek() != 0x80 && reader.Peek() != 0xFF)
            {
                Parameter parameter = new Parameter();
                parameter.Name = reader.Unicode(reader.Byte());
                parameter.IsOutput = (reader.Byte() & 0x01) != 0;
                parameter.Value = ReadValue(reader);
                parameters.Add(parameter);
            }

            TokenWriter reply = new TokenWriter();
            ProcedureResult result;
            try
            {
                result = this.database.Execute(procedure, parameters);
            }
            catch (Exception ex)
            {
                return reply.Error(50000, ex.Message, procedure).Done(0xFE, 0x0002, 0, 0).ToArray();
            }
            foreach (ResultSet resultSet in result.ResultSets)
            {
                reply.ResultSet(resultSet);
            }
            reply.ReturnStatus(result.ReturnStatus);
            for (int i = 0; i < parameters.Count; i++)
            {
                if (parameters[i].IsOutput)
                {
                    reply.ReturnValue(i, parameters[i]);
                }
            }
            reply.Done(0xFE, 0, 0xE0, 0);
            return reply.ToArray();
        }

        /// <summary>
        /// Only INTN, BITN, DATETIMN, GUID, NVARCHAR and BIGVARBINARY parameters are read. Any
        /// other type throws NotSupportedException outside Rpc's try, which ends the whole session,
        /// whereas SQL Server accepts those types.
        /// </summary>
        private static object ReadValue(Reader reader)
        {
            byte type = reader.Byte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6F: // DATETIMN
                case 0x24: // GUID
                    {
                        reader.Byte();
                        int length = reader.Byte();
                        if (length == 0)
                        {
                            return null;
                        }
                        byte[] data = reader.Bytes(length);
                        if (type == 0x68)
                        {
                            return data[0] != 0;
                        }
                        if (type == 0x24)
                        {
                            return new Guid(data);
                        }
                        if (type == 0x6F)
                        {
                            return SqlEpoch.AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, 4) * 10 / 3.0));
                        }
                        return BitConverter.ToInt32(data, 0);
                    }
                case 0xE7: // NVARCHAR
                case 0xA5: // BIGVARBINARY
                    {
                        int maxLength = reader.UInt16();
                        if (type == 0xE7)
                        {
                            reader.Skip(5);
                        }
                        byte[] data = maxLength == 0xFFFF ? reader.Plp() : reader.ShortBytes();
                        return data == null || type == 0xA5 ? (object)data : Encoding.Unicode.GetString(data);
                    }
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported by this stand-in.");
            }
        }

        #endregion

        #region Reader and token writer

        private class Reader
        {
            private byte[] data;
            private int position;

            public Reader(byte[] data)
            {
                this.data = data;
            }

            public bool End { get { return this.position >= this.data.Length; } }
            public byte Peek() { return this.data[this.position]; }
            public byte Byte() { return this.data[this.position++]; }
            public void Skip(int count) { this.position += count; }
            public int UInt16() { int value = BitConverter.ToUInt16(this.data, this.position); this.position += 2; return value; }
            public uint UInt32() { uint value = BitConverter.ToUInt32(this.data, this.position); this.position += 4; return value; }
            public string Unicode(int characters) { return Encoding.Unicode.GetString(this.Bytes(characters * 2)); }

            public byte[] Bytes(int count)
            {
                byte[] bytes = new byte[count];
                Array.Copy(this.data, this.position, bytes, 0, count);
                this.position += count;
                return bytes;
            }

            public byte[] ShortBytes()
            {
                int length = this.UInt16();
                return length == 0xFFFF ? null : this.Bytes(length);
            }

            public byte[] Plp()
            {
                ulong total = BitConverter.ToUInt64(this.data, this.position);
                this.position += 8;
                if (total == UInt64.MaxValue)
                {
                    return null;
                }
                MemoryStream value = new MemoryStream();
                for (uint chunk = this.UInt32(); chunk != 0; chunk = this.UInt32())
                {
                    value.Write(this.Bytes((int)chunk), 0, (int)chunk);
                }
                return value.ToArray();
            }
        }

        private class TokenWriter
        {
            private MemoryStream buffer = new MemoryStream();
            private BinaryWriter writer;

            public TokenWriter()
            {
                this.writer = new BinaryWriter(this.buffer);
            }

            public byte[] ToArray() { return this.buffer.ToArray(); }

            public TokenWriter EnvChange(byte type, string newValue, string oldValue)
            {
                this.writer.Write((byte)0xE3);
                this.writer.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
                this.writer.Write(type);
                this.BVarChar(newValue);
                this.BVarChar(oldValue);
                return this;
            }

            public TokenWriter EnvChangeBytes(byte type, byte[] newValue)
            {
                this.writer.Write((byte)0xE3);
                this.writer.Write((ushort)(3 + newValue.Length));
                this.writer.Write(type);
                this.writer.Write((byte)newValue.Length);
                this.writer.Write(newValue);
                this.writer.Write((byte)0);
                return this;
            }

            public TokenWriter LoginAck()
            {
                string program = "Security application database stand-in";
                this.writer.Write((byte)0xAD);
                this.writer.Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
                this.writer.Write((byte)1);
                this.writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                this.BVarChar(program);
                this.writer.Write(new byte[] { 11, 0, 0x0B, 0xB8 });
                return this;
            }

            public TokenWriter Error(int number, string message, string procedure)
            {
                MemoryStream body = new MemoryStream();
                BinaryWriter token = new BinaryWriter(body);
                token.Write(number);
                token.Write((byte)1);
                token.Write((byte)16);
                token.Write((ushort)message.Length);
                token.Write(Encoding.Unicode.GetBytes(message));
                token.Write((byte)0);
                token.Write((byte)procedure.Length);
                token.Write(Encoding.Unicode.GetBytes(procedure));
                token.Write(0);
                this.writer.Write((byte)0xAA);
                this.writer.Write((ushort)body.Length);
                this.writer.Write(body.ToArray());
                return this;
            }

            public TokenWriter Done(byte token, ushort status, ushort command, long rows)
            {
                this.writer.Write(token);
                this.writer.Write(status);
                this.writer.Write(command);
                this.writer.Write(rows);
                return this;
            }

            public void ResultSet(ResultSet resultSet)
            {
                this.writer.Write((byte)0x81);
                this.writer.Write((ushort)resultSet.Columns.Length);
                foreach (Column column in resultSet.Columns)
                {
                    this.writer.Write(0);
                    this.writer.Write((ushort)0x0001);
                    this.TypeInfo(column.Type);
                    this.BVarChar(column.Name);
                }
                foreach (object[] row in resultSet.Rows)
                {
                    this.writer.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        this.Value(resultSet.Columns[i].Type, row[i]);
                    }
                }
                this.Done(0xFF, 0x0010, 0xC1, resultSet.Rows.Count);
            }

            public void ReturnStatus(int status)
            {
                this.writer.Write((byte)0x79);
                this.writer.Write(status);
            }

            public void ReturnValue(int ordinal, Parameter parameter)
            {
                // The type sent back is taken from the value rather than from the declared
                // parameter type as SQL Server does, so a null output value is returned as a null
                // INTN.
                ColumnType type = parameter.Value is Guid ? ColumnType.UniqueIdentifier : parameter.Value is bool ? ColumnType.Bit
                    : parameter.Value is DateTime ? ColumnType.DateTime : parameter.Value is string ? ColumnType.NVarChar : ColumnType.Int;
                this.writer.Write((byte)0xAC);
                this.writer.Write((ushort)ordinal);
                this.BVarChar(parameter.Name);
                this.writer.Write((byte)0x01);
                this.writer.Write(0);
                this.writer.Write((ushort)0x0001);
                this.TypeInfo(type);
                this.Value(type, parameter.Value);
            }

            private void TypeInfo(ColumnType type)
            {
                switch (type)
                {
                    case ColumnType.NVarChar: this.writer.Write((byte)0xE7); this.writer.Write((ushort)8000); this.writer.Write(Collation); break;
                    case ColumnType.VarBinary: this.writer.Write((byte)0xA5); this.writer.Write((ushort)8000); break;
                    case ColumnType.Int: this.writer.Write(new byte[] { 0x26, 4 }); break;
                    case ColumnType.Bit: this.writer.Write(new byte[] { 0x68, 1 }); break;
                    case ColumnType.DateTime: this.writer.Write(new byte[] { 0x6F, 8 }); break;
                    case ColumnType.UniqueIdentifier: this.writer.Write(new byte[] { 0x24, 16 }); break;
                }
            }

            private void Value(ColumnType type, object value)
            {
                if (value == null)
                {
                    if (type == ColumnType.NVarChar || type == ColumnType.VarBinary)
                    {
                        this.writer.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        this.writer.Write((byte)0);
                    }
                    return;
                }
                switch (type)
                {
                    case ColumnType.NVarChar:
                    case ColumnType.VarBinary:
                        byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                        // NVARCHAR and VARBINARY columns are always described with a maximum of
                        // 8000 bytes, and longer values throw. SQL Server instead sends max-length
                        // values in PLP chunks.
                        if (data.Length > 8000)
                        {
                            throw new InvalidOperationException("Values longer than 8000 bytes are not supported by this stand-in.");
                        }
                        this.writer.Write((ushort)data.Length);
                        this.writer.Write(data);
                        break;
                    case ColumnType.Int: this.writer.Write((byte)4); this.writer.Write(Convert.ToInt32(value)); break;
                    case ColumnType.Bit: this.writer.Write((byte)1); this.writer.Write((bool)value ? (byte)1 : (byte)0); break;
                    case ColumnType.UniqueIdentifier: this.writer.Write((byte)16); this.writer.Write(((Guid)value).ToByteArray()); break;
                    case ColumnType.DateTime:
                        DateTime date = (DateTime)value;
                        this.writer.Write((byte)8);
                        this.writer.Write((date.Date - SqlEpoch).Days);
                        this.writer.Write((uint)Math.Min(25919999, Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3)));
                        break;
                }
            }

            private void BVarChar(string value)
            {
                this.writer.Write((byte)value.Length);
                this.writer.Write(Encoding.Unicode.GetBytes(value));
            }
        }

        #endregion
    }
}
