// Stand-in for the SQL Server that holds the VMM database, for the tests only: it listens on
// 127.0.0.1 and serves just enough TDS 7.4 for System.Data.SqlClient to log in and call stored
// procedures. It records each call and answers with the rows or the error number set for it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public class Call
    {
        public string Procedure { get; set; }

        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();
    }

    public class SqlServer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Dictionary<string, string[][]> rows = new Dictionary<string, string[][]>();
        private readonly Dictionary<string, int> errors = new Dictionary<string, int>();
        private readonly List<Call> calls = new List<Call>();

        public SqlServer()
        {
            this.listener.Start();
            Task.Run(this.Accept);
        }

        public string ConnectionString =>
            $"Data Source=127.0.0.1,{((IPEndPoint)this.listener.LocalEndpoint).Port};User ID=vmm;Password=vmm;Encrypt=false";

        public List<Call> Calls
        {
            get { lock (this.calls) { return new List<Call>(this.calls); } }
        }

        public void SetRows(string procedure, params string[][] procedureRows)
        {
            lock (this.calls) { this.rows[procedure] = procedureRows; }
        }

        public void SetError(string procedure, int number)
        {
            lock (this.calls) { this.errors[procedure] = number; }
        }

        public void Dispose() => this.listener.Stop();

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await this.listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => this.Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var (type, message) = ReadMessage(stream);
                        var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        // Message types other than pre-login, login and RPC, such as a SQL batch,
                        // get only an empty done reply here. A real SQL Server runs the batch and
                        // returns its results.
                        if (type == 0x12) { WritePreLoginReply(reply); }
                        else if (type == 0x10) { WriteLoginReply(reply); }
                        else if (type == 0x03) { this.WriteRpcReply(reply, this.ReadRpc(message)); }
                        else { WriteDone(reply, 0xFD, 0, 0); }
                        WriteMessage(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (Exception) { }
            }
        }

        private static (byte, BinaryReader) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            byte type, status;
            do
            {
                var header = ReadExactly(stream, 8);
                type = header[0];
                status = header[1];
                message.Write(ReadExactly(stream, ((header[2] << 8) | header[3]) - 8));
            }
            while ((status & 0x01) == 0);
            message.Position = 0;
            return (type, new BinaryReader(message, Encoding.Unicode));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;
        }

        private static void WriteMessage(Stream stream, byte[] message)
        {
            const int chunk = 4096 - 8;
            var offset = 0;
            do
            {
                var length = Math.Min(chunk, message.Length - offset);
                var last = offset + length == message.Length;
                var packet = new byte[8 + length];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = 1;
                Array.Copy(message, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            }
            while (offset < message.Length);
        }

        #region Pre-login and login

        private static void WritePreLoginReply(BinaryWriter w)
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty) and MARS, then their data.
            byte[] tokens = { 0x00, 0x01, 0x02, 0x03, 0x04 };
            byte[] lengths = { 6, 1, 1, 0, 1 };
            var offset = tokens.Length * 5 + 1;
            for (var i = 0; i < tokens.Length; i++)
            {
                w.Write(tokens[i]);
                w.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)0, lengths[i] });
                offset += lengths[i];
            }
            w.Write((byte)0xFF);
            w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
        }

        /// <summary>
        /// Every login is accepted without checking the user or password, unlike SQL Server, which
        /// rejects wrong credentials.
        /// </summary>
        private static void WriteLoginReply(BinaryWriter w)
        {
            WriteToken(w, 0xE3, t => { t.Write((byte)1); WriteBVarChar(t, "VirtualManagerDB"); WriteBVarChar(t, "master"); });
            WriteToken(w, 0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                WriteBVarChar(t, "SqlServerStandIn");
                t.Write(new byte[] { 16, 0, 0, 0 });
            });
            WriteToken(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
            WriteDone(w, 0xFD, 0, 0);
        }
        #endregion

        #region Stored procedure calls

        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private Call ReadRpc(BinaryReader r)
        {
            r.BaseStream.Position = r.ReadInt32();
            var call = new Call { Procedure = new string(r.ReadChars(r.ReadUInt16())) };
            r.ReadUInt16();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = new string(r.ReadChars(r.ReadByte()));
                r.ReadByte();
                call.Parameters[name] = ReadValue(r);
            }
            lock (this.calls) { this.calls.Add(call); }
            return call;
        }

        /// <summary>
        /// Only GUID and Unicode text parameters are read. Any other type throws, and Serve then
        /// drops the connection, whereas SQL Server accepts all of its parameter types.
        /// </summary>
        private static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            if (type == 0x24)
            {
                r.ReadByte();
                var length = r.ReadByte();
                return length == 0 ? null : (object)new Guid(r.ReadBytes(length));
            }
            if (type == 0xE7)
            {
                r.ReadUInt16();
                r.ReadBytes(Collation.Length);
                var length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
        }

        /// <summary>
        /// Whatever the procedure, a result set here has four Unicode text columns named Column0 to
        /// Column3, and a procedure with neither rows nor an error set returns no result set at
        /// all. SQL Server instead returns the columns and rows the procedure itself produces.
        /// </summary>
        private void WriteRpcReply(BinaryWriter w, Call call)
        {
            string[][] procedureRows;
            int number;
            lock (this.calls)
            {
                this.rows.TryGetValue(call.Procedure, out procedureRows);
                if (!this.errors.TryGetValue(call.Procedure, out number)) { number = 0; }
            }
            if (number != 0)
            {
                WriteToken(w, 0xAA, t =>
                {
                    t.Write(number);
                    t.Write((byte)1);
                    t.Write((byte)16);
                    var message = "Error " + number + " in " + call.Procedure;
                    t.Write((ushort)message.Length);
                    t.Write(Encoding.Unicode.GetBytes(message));
                    WriteBVarChar(t, "SqlServerStandIn");
                    WriteBVarChar(t, call.Procedure);
                    t.Write(1);
                });
                WriteDone(w, 0xFE, 0x02, 0);
                return;
            }
            if (procedureRows == null)
            {
                WriteDone(w, 0xFE, 0, 0);
                return;
            }
            w.Write((byte)0x81);
            w.Write((ushort)4);
            for (var column = 0; column < 4; column++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
                WriteBVarChar(w, "Column" + column);
            }
            foreach (var row in procedureRows)
            {
                w.Write((byte)0xD1);
                foreach (var value in row)
                {
                    w.Write(value == null ? (ushort)0xFFFF : (ushort)(value.Length * 2));
                    if (value != null) { w.Write(Encoding.Unicode.GetBytes(value)); }
                }
            }
            WriteDone(w, 0xFE, 0x10, procedureRows.Length);
        }
        #endregion

        #region Tokens

        private static void WriteToken(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var content = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            body(content);
            var bytes = ((MemoryStream)content.BaseStream).ToArray();
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        private static void WriteBVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        private static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }
        #endregion
    }
}
