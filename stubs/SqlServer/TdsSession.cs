// Stand-in for SQL Server: one client connection speaking TDS 7.4 (PRELOGIN without encryption,
// LOGIN7, SQL batches, RPC calls of sp_executesql, attention). The statements run in SqliteBatch.
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public class TdsSession
    {
        const byte PacketSqlBatch = 1, PacketRpc = 3, PacketReply = 4, PacketAttention = 6, PacketLogin7 = 16, PacketPrelogin = 18;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
        public const string ServerName = "SQLSTANDIN";

        readonly TcpClient m_client;
        readonly NetworkStream m_stream;
        readonly string m_dataDir;
        readonly string m_password;
        int m_packetSize = 4096;
        SqliteBatch m_batch;

        public TdsSession(TcpClient client, string dataDir, string password)
        {
            m_client = client;
            m_stream = client.GetStream();
            m_dataDir = dataDir;
            m_password = password;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(out type);
                    if (message == null)
                        break;
                    TokenWriter reply = new TokenWriter();
                    switch (type)
                    {
                        case PacketPrelogin: Send(Prelogin()); continue;
                        case PacketLogin7:
                            if (!Login(message, reply))
                            {
                                Send(reply.ToArray());
                                return;
                            }
                            break;
                        case PacketSqlBatch:
                            int start = SkipHeaders(message);
                            m_batch.Run(Encoding.Unicode.GetString(message, start, message.Length - start), null, reply, false);
                            break;
                        case PacketRpc: Rpc(message, reply); break;
                        // The attention is acknowledged at once and cancels nothing, since the
                        // earlier request was already fully answered; SQL Server stops the running
                        // request.
                        case PacketAttention: reply.Done(DoneAttention, 0, 0); break;
                        default: reply.Error(50000, 16, "Request type " + type + " is not supported by the SQL Server stand-in."); reply.Done(DoneError, 0, 0); break;
                    }
                    Send(reply.ToArray());
                }
            }
            catch (Exception e)
            {
                // a broken connection or request ends this connection only
                if (!(e is IOException))
                    Console.Error.WriteLine(e);
            }
            finally
            {
                if (m_batch != null)
                    m_batch.Dispose();
                m_client.Close();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            type = 0;
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header, 8))
                    return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        bool ReadExactly(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = m_stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }

        void Send(byte[] payload)
        {
            int chunk = m_packetSize - 8;
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < payload.Length; offset += chunk)
            {
                int length = Math.Min(chunk, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                // Every reply carries SPID 51, whereas SQL Server reports each session's own SPID.
                packet[5] = 51; // SPID
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                m_stream.Write(packet, 0, packet.Length);
            }
        }

        static byte[] Prelogin()
        {
            // options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then the terminator
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            MemoryStream ms = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                ms.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length }, 0, 5);
                offset += data[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] d in data)
                ms.Write(d, 0, d.Length);
            return ms.ToArray();
        }

        bool Login(byte[] p, TokenWriter reply)
        {
            // The client's requested packet size is taken as given, while SQL Server keeps it
            // within 512 to 32767 bytes.
            m_packetSize = BitConverter.ToInt32(p, 8);
            string user = LoginString(p, 40);
            string database = LoginString(p, 68);
            // An empty database name falls back to master here; SQL Server uses the login's
            // default database.
            if (database.Length == 0)
                database = "master";
            // the password is sent with its nibbles swapped and each byte XORed with 0xA5
            int passwordOffset = BitConverter.ToUInt16(p, 44);
            byte[] password = new byte[BitConverter.ToUInt16(p, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = p[passwordOffset + i] ^ 0xA5;
                password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            // Only the password is compared, and not at all when none was configured. Any user
            // name is accepted, unlike SQL Server, which checks the login.
            if (m_password != null && Encoding.Unicode.GetString(password) != m_password)
            {
                reply.Error(18456, 14, "Login failed for user '" + user + "'.");
                reply.Done(DoneError, 0, 0);
                return false;
            }
            m_batch = new SqliteBatch(Path.Combine(m_dataDir, database + ".db"));

            reply.EnvChange(1, database, "master");
            reply.Info(5701, "Changed database context to '" + database + "'.");
            reply.Byte(0xE3);
            reply.UShort(8);
            reply.Byte(7);
            reply.Byte(5);
            reply.Bytes(Collation);
            reply.Byte(0);
            reply.Byte(0xAD); // LOGINACK
            reply.UShort((ushort)(1 + 4 + 1 + ServerName.Length * 2 + 4));
            reply.Byte(1);
            reply.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            reply.BVarChar(ServerName);
            reply.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            reply.EnvChange(4, m_packetSize.ToString(), m_packetSize.ToString());
            reply.Done(0, 0, 0);
            return true;
        }

        static string LoginString(byte[] p, int field)
        {
            return Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, field), BitConverter.ToUInt16(p, field + 2) * 2);
        }

        static int SkipHeaders(byte[] p)
        {
            return BitConverter.ToInt32(p, 0); // ALL_HEADERS total length
        }

        void Rpc(byte[] p, TokenWriter reply)
        {
            int pos = SkipHeaders(p);
            ushort nameLength = BitConverter.ToUInt16(p, pos);
            pos += 2;
            string proc;
            if (nameLength == 0xFFFF)
            {
                proc = BitConverter.ToUInt16(p, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(p, pos);
                pos += 2;
            }
            else
            {
                proc = Encoding.Unicode.GetString(p, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2; // option flags
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            try
            {
                if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Could not find stored procedure '" + proc + "'.");
                while (pos < p.Length && p[pos] != 0x80 && p[pos] != 0xFF)
                {
                    string name = Encoding.Unicode.GetString(p, pos + 1, p[pos] * 2);
                    pos += 1 + p[pos] * 2 + 1; // name, status flags
                    parameters.Add(new KeyValuePair<string, object>(name, ReadParameterValue(p, ref pos)));
                }
            }
            catch (InvalidDataException e)
            {
                reply.Error(50000, 16, e.Message);
                reply.DoneProc(DoneError);
                return;
            }
            // sp_executesql: the statement, the parameter declarations, then the values by name
            string sql = parameters.Count > 0 ? parameters[0].Value as string : "";
            bool ok = m_batch.Run(sql ?? "", parameters.Skip(2).ToList(), reply, true);
            reply.Byte(0x79); // RETURNSTATUS
            reply.Int(ok ? 0 : 1);
            reply.DoneProc(ok ? (ushort)0 : DoneError);
        }

        static object ReadParameterValue(byte[] p, ref int pos)
        {
            byte type = p[pos++];
            if (type == 0xE7 || type == 0xEF) // NVARCHAR, NCHAR
            {
                ushort maxLength = BitConverter.ToUInt16(p, pos);
                pos += 2 + Collation.Length;
                if (maxLength == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(p, pos);
                    pos += 8;
                    if (total == ulong.MaxValue)
                        return DBNull.Value;
                    MemoryStream text = new MemoryStream();
                    for (int chunk = BitConverter.ToInt32(p, pos); chunk > 0; chunk = BitConverter.ToInt32(p, pos))
                    {
                        text.Write(p, pos + 4, chunk);
                        pos += 4 + chunk;
                    }
                    pos += 4;
                    return Encoding.Unicode.GetString(text.ToArray());
                }
                ushort length = BitConverter.ToUInt16(p, pos);
                pos += 2;
                if (length == 0xFFFF)
                    return DBNull.Value;
                pos += length;
                return Encoding.Unicode.GetString(p, pos - length, length);
            }
            if (type == 0x26) // INTN
            {
                int size = p[pos + 1];
                pos += 2 + size;
                return size == 0 ? DBNull.Value : size == 8 ? BitConverter.ToInt64(p, pos - size)
                    : size == 4 ? BitConverter.ToInt32(p, pos - size) : size == 2 ? BitConverter.ToInt16(p, pos - size) : (object)p[pos - 1];
            }
            // Values of any other type fail the whole call, while SQL Server accepts all its
            // parameter types.
            throw new InvalidDataException("Parameter type 0x" + type.ToString("X2") + " is not supported by the SQL Server stand-in.");
        }
    }

    /// <summary>Builds a reply of TDS tokens (little-endian).</summary>
    public class TokenWriter
    {
        readonly MemoryStream m_ms = new MemoryStream();
        long m_lastDone = -1;

        public void Byte(byte b) { m_ms.WriteByte(b); }
        public void Bytes(byte[] b) { m_ms.Write(b, 0, b.Length); }
        public void UShort(ushort v) { Bytes(BitConverter.GetBytes(v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { UShort((ushort)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public byte[] ToArray() { return m_ms.ToArray(); }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void Info(int number, string message) { Message(0xAB, number, 0, message); }
        public void Error(int number, byte severity, string message) { Message(0xAA, number, severity, message); }

        void Message(byte token, int number, byte severity, string message)
        {
            if (message.Length > 4000)
                message = message.Substring(0, 4000);
            Byte(token);
            // State and line number are always 1 here, whatever raised the message, where SQL
            // Server reports the real ones.
            UShort((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + TdsSession.ServerName.Length * 2 + 1 + 4));
            Int(number);
            Byte(1); // state
            Byte(severity);
            UsVarChar(message);
            BVarChar(TdsSession.ServerName);
            BVarChar("");
            Int(1); // line number
        }

        /// <summary>DONE (or DONEINPROC inside an RPC) for one statement; the last one of a batch loses DoneMore in EndBatch.</summary>
        public void Done(ushort status, ushort command, long rows, bool inProc = false)
        {
            m_lastDone = m_ms.Position + 1;
            Byte((byte)(inProc ? 0xFF : 0xFD));
            UShort(status);
            UShort(command);
            Long(rows);
        }

        public void DoneProc(ushort status)
        {
            Byte(0xFE);
            UShort(status);
            UShort(0xE0);
            Long(0);
        }

        /// <summary>Clears DoneMore on the batch's last DONE, or adds a final DONE when there was none.</summary>
        public void EndBatch(bool inProc)
        {
            if (inProc)
                return;
            if (m_lastDone < 0)
            {
                Done(0, 0, 0);
                return;
            }
            byte[] buffer = m_ms.GetBuffer();
            buffer[m_lastDone] = (byte)(buffer[m_lastDone] & ~TdsSession.DoneMore);
        }
    }
}
