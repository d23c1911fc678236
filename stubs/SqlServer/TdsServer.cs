// Stand-in for SQL Server (not SQL Server): the part of TDS (MS-TDS 7.4) that System.Data.SqlClient uses with
// Encrypt=false: PRELOGIN, LOGIN7 (any login is taken), SQL batches and RPC (stored procedures and
// sp_executesql). The statements run in TSqlEngine on SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        const byte DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        // Chinese_PRC_CI_AS: VarChar values travel in code page 936
        static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        static readonly Encoding VarCharEncoding;
        static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        readonly TSqlEngine engine;
        readonly TcpListener listener;

        static TdsServer()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            VarCharEncoding = Encoding.GetEncoding(936);
        }

        /// <summary>Serves the database on 127.0.0.1:port (0 picks a free port) until the process ends.</summary>
        public TdsServer(int port, string schemaPath, string dataSource)
        {
            engine = new TSqlEngine(dataSource);
            engine.RunScript(schemaPath);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // Every accepted connection gets its own background thread, and the accept loop runs
            // until the process ends.
            new Thread(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (ReadMessage(stream, out byte type, out byte[] message))
                    {
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply, Encoding.Unicode);
                        if (type == 0x12) // PRELOGIN: VERSION 16.0, ENCRYPTION not supported, INSTOPT, MARS off
                        {
                            w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                                16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
                        }
                        else if (type == 0x10) // LOGIN7: collation ENVCHANGE, LOGINACK, DONE
                        {
                            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
                            string program = "Stand-in";
                            w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * program.Length)); w.Write((byte)1);
                            w.Write(new byte[] { 0x74, 0, 0, 0x04 }); WriteBVarChar(w, program); w.Write(new byte[] { 16, 0, 0, 0 });
                            WriteDone(w, 0xFD, 0, 0, 0);
                        }
                        else if (type == 0x06) // attention
                            WriteDone(w, 0xFD, DoneAttention, 0, 0);
                        else if (type == 0x01 || type == 0x03)
                            Execute(type, message, w);
                        else
                            return;
                        WriteMessage(stream, reply.ToArray());
                    }
                }
                catch (IOException) { }
            }
        }

        static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header, 8))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, data, data.Length))
                    throw new IOException("connection closed inside a packet");
                body.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            message = body.ToArray();
            return true;
        }

        static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return false;
            return true;
        }

        static void WriteMessage(Stream stream, byte[] message)
        {
            const int size = 4096;
            byte id = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(size - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                // Every reply packet is at most 4096 bytes and carries SPID 0, whatever packet
                // size the login asked for, unlike SQL Server, which uses the negotiated size.
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 }, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
        }

        class Parameter
        {
            public string Name;
            public bool Output;
            public char Kind;
            public object Value;
        }

        void Execute(byte type, byte[] message, BinaryWriter w)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
            var results = new List<StatementResult>();
            Dictionary<string, object> variables = null;
            var parameters = new List<Parameter>();
            bool rpc = type == 0x03;
            Exception error = null;
            try
            {
                if (!rpc)
                {
                    string sql = Encoding.Unicode.GetString(message, (int)r.BaseStream.Position, message.Length - (int)r.BaseStream.Position);
                    // Because of the lock, all connections share one engine and run one batch at a
                    // time, unlike SQL Server, which runs sessions concurrently.
                    lock (engine) engine.Run(sql, new Dictionary<string, object>(), results);
                }
                else
                {
                    ushort nameLength = r.ReadUInt16();
                    // Of the procedure-id forms, only id 10 (sp_executesql) is recognised; any
                    // other id becomes "?" and fails as an unknown procedure.
                    string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(nameLength));
                    r.ReadUInt16(); // option flags
                    var arguments = new Dictionary<string, object>();
                    while (r.BaseStream.Position < r.BaseStream.Length)
                    {
                        var p = new Parameter { Name = new string(r.ReadChars(r.ReadByte())) };
                        p.Output = (r.ReadByte() & 0x01) != 0;
                        p.Value = ReadValue(r, out p.Kind);
                        parameters.Add(p);
                        if (p.Name.Length > 0) // sp_executesql's @stmt and @params come unnamed
                            arguments[p.Name.ToLowerInvariant()] = p.Value;
                    }
                    lock (engine)
                    {
                        // The first parameter's value is run as the statement text and the named
                        // parameters become its variables; the parameter declaration list that
                        // comes second is not read here.
                        if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                            engine.Run((string)parameters[0].Value, variables = arguments, results);
                        else
                            variables = engine.Call(procedure, arguments, results);
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            WriteResults(w, results, rpc ? (byte)0xFF : (byte)0xFD);
            if (error != null)
            {
                string text = error.Message, server = "stand-in";
                w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * server.Length + 1 + 4));
                w.Write(50000); w.Write((byte)1); w.Write((byte)16);
                w.Write((ushort)text.Length); w.Write(text.ToCharArray()); WriteBVarChar(w, server); w.Write((byte)0); w.Write(1);
            }
            else if (rpc)
            {
                // The return status is always 0 here, whereas SQL Server sends the value that the
                // procedure's RETURN gives.
                w.Write((byte)0x79); w.Write(0); // RETURNSTATUS
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (!parameters[i].Output)
                        continue;
                    w.Write((byte)0xAC); w.Write((ushort)i); WriteBVarChar(w, parameters[i].Name); w.Write((byte)0x01);
                    w.Write(0); w.Write((ushort)0x0001); // user type, nullable
                    WriteColumnType(w, parameters[i].Kind);
                    WriteValue(w, parameters[i].Kind, variables[parameters[i].Name.ToLowerInvariant()]);
                }
            }
            WriteDone(w, rpc ? (byte)0xFE : (byte)0xFD, error != null ? DoneError : (byte)0, 0, 0);
        }

        static object ReadValue(BinaryReader r, out char kind)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x6F: // DATETIMN
                    kind = type == 0x26 ? 'i' : 'd';
                    r.ReadByte();
                    byte length = r.ReadByte();
                    if (length == 0)
                        return null;
                    if (type == 0x6F)
                        return SqlEpoch.AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3);
                    return length == 4 ? r.ReadInt32() : length == 8 ? r.ReadInt64() : length == 2 ? r.ReadInt16() : (long)r.ReadByte();
                case 0xA7: // BIGVARCHAR
                case 0xE7: // NVARCHAR
                    kind = 's';
                    Encoding encoding = type == 0xE7 ? Encoding.Unicode : VarCharEncoding;
                    ushort maxLength = r.ReadUInt16();
                    r.ReadBytes(5); // collation
                    if (maxLength != 0xFFFF)
                    {
                        ushort size = r.ReadUInt16();
                        return size == 0xFFFF ? null : encoding.GetString(r.ReadBytes(size));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue) // PLP: chunks until a zero length
                        return null;
                    var bytes = new MemoryStream();
                    for (int chunk; (chunk = r.ReadInt32()) != 0; )
                        bytes.Write(r.ReadBytes(chunk), 0, chunk);
                    return encoding.GetString(bytes.ToArray());
                default:
                    // Only int, datetime, varchar and nvarchar parameters are read; any other type
                    // throws, and the error goes back to the client.
                    throw new NotSupportedException("The stand-in does not take parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        static void WriteResults(BinaryWriter w, List<StatementResult> results, byte done)
        {
            foreach (StatementResult result in results)
            {
                if (result.Names == null)
                {
                    WriteDone(w, done, (byte)(DoneMore | (result.Command != 0 ? DoneCount : 0)), result.Command, result.Count);
                    continue;
                }
                w.Write((byte)0x81); w.Write((ushort)result.Names.Length);
                for (int i = 0; i < result.Names.Length; i++)
                {
                    w.Write(0); w.Write((ushort)0x0001); // user type, nullable
                    WriteColumnType(w, result.Kinds[i]);
                    WriteBVarChar(w, result.Names[i]);
                }
                foreach (object[] row in result.Rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                        WriteValue(w, result.Kinds[i], row[i]);
                }
                WriteDone(w, done, DoneMore | DoneCount, 0xC1, result.Rows.Count);
            }
        }

        static void WriteColumnType(BinaryWriter w, char kind)
        {
            // Result columns and output parameters are described only as int, datetime, or
            // nvarchar with a maximum of 8000 bytes.
            if (kind == 'i')
                w.Write(new byte[] { 0x26, 4 });
            else if (kind == 'd')
                w.Write(new byte[] { 0x6F, 8 });
            else
            {
                w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation);
            }
        }

        static void WriteValue(BinaryWriter w, char kind, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (kind == 's')
            {
                string text = isNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                w.Write(isNull ? (ushort)0xFFFF : (ushort)(2 * text.Length));
                if (!isNull)
                    w.Write(text.ToCharArray());
            }
            else if (isNull)
                w.Write((byte)0);
            else if (kind == 'i')
            {
                w.Write((byte)4); w.Write(Convert.ToInt32(value));
            }
            else
            {
                DateTime date = value is DateTime d ? d : DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                w.Write((byte)8); w.Write((date.Date - SqlEpoch).Days); w.Write((uint)Math.Round(date.TimeOfDay.Ticks * 3 / 100000.0));
            }
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length); w.Write(text.ToCharArray());
        }

        static void WriteDone(BinaryWriter w, byte token, byte status, byte command, long count)
        {
            w.Write(token); w.Write((ushort)status); w.Write((ushort)command); w.Write(count);
        }
    }
}
