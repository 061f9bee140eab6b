// STAND-IN for SQL Server, not the real server: a small TDS 7.4 listener on 127.0.0.1 that runs each statement it gets
// from System.Data.SqlClient (SQL batches, sp_executesql with parameters, begin/commit/rollback, attention) on a SQLite
// file through Microsoft.Data.Sqlite and answers with the real rows, typed from each column's declared type.
// No TLS, any SQL login is accepted. Protocol notes: shared/tds.md.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStub
{
    public class TdsServer : IDisposable
    {
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpListener listener;
        readonly string connectString;
        long transactionId;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Listens on 127.0.0.1:port (0 for any free port). With sql files, the database file is made anew from them.</summary>
        public TdsServer(int port, string dbFile, params string[] sqlFiles)
        {
            connectString = new SqliteConnectionStringBuilder { DataSource = dbFile, Pooling = false }.ToString();
            if (sqlFiles.Length > 0)
            {
                File.Delete(dbFile);
                using (var db = new SqliteConnection(connectString))
                {
                    db.Open();
                    foreach (var sqlFile in sqlFiles) new SqliteCommand(File.ReadAllText(sqlFile), db).ExecuteNonQuery();
                }
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        client.NoDelay = true;
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Stop();

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var db = new SqliteConnection(connectString))
            {
                db.Open();
                SqliteTransaction tx = null;
                long tranId = 0;
                try
                {
                    while (true)
                    {
                        var (type, status, msg) = ReadMessage(stream);
                        // Status bit 0x08 asks for a connection reset. Here it only rolls back an
                        // open transaction, while SQL Server also resets the rest of the session
                        // state.
                        if ((status & 0x08) != 0 && tx != null)
                        {
                            tx.Rollback();
                            tx = null;
                        }
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply);
                        var r = new BinaryReader(new MemoryStream(msg));
                        switch (type)
                        {
                            case 0x12: // prelogin: encryption not supported
                                w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                                break;
                            case 0x10: // login7: collation, login ack
                                w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
                                w.Write(Collation);
                                w.Write((byte)0);
                                w.Write((byte)0xAD);
                                w.Write((ushort)50);
                                w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, 20 });
                                w.Write(Encoding.Unicode.GetBytes("Microsoft SQL Server"));
                                w.Write(new byte[] { 0x10, 0x00, 0x03, 0xE8 });
                                Done(w, 0, 0, 0);
                                break;
                            case 0x01: // SQL batch
                                r.BaseStream.Position = r.ReadUInt32();
                                Execute(w, db, tx, Encoding.Unicode.GetString(r.ReadBytes(msg.Length)), new Dictionary<string, object>());
                                break;
                            case 0x03: // RPC sp_executesql
                                r.BaseStream.Position = r.ReadUInt32() + 6;
                                var args = new Dictionary<string, object>();
                                string sql = null;
                                for (int n = 0; r.BaseStream.Position < msg.Length; n++)
                                {
                                    var (name, value) = ReadParameter(r);
                                    if (n == 0) sql = (string)value;
                                    else if (n > 1) args[name] = value;
                                }
                                Execute(w, db, tx, sql, args);
                                break;
                            case 0x0E: // transaction manager
                                r.BaseStream.Position = r.ReadUInt32();
                                var request = r.ReadUInt16();
                                if (request == 5)
                                {
                                    tx = db.BeginTransaction();
                                    w.Write(new byte[] { 0xE3, 0x0B, 0x00, 0x08, 0x08 });
                                    tranId = Interlocked.Increment(ref transactionId);
                                    w.Write(tranId);
                                    w.Write((byte)0);
                                }
                                else
                                {
                                    // Any request other than begin and commit, a save point among
                                    // them, rolls back the whole transaction here, unlike SQL
                                    // Server.
                                    if (request == 7) tx?.Commit();
                                    else tx?.Rollback();
                                    tx = null;
                                    w.Write(new byte[] { 0xE3, 0x0B, 0x00, (byte)(request == 7 ? 0x09 : 0x0A), 0x00, 0x08 });
                                    w.Write(tranId);
                                }
                                Done(w, 0, 0, 0);
                                break;
                            case 0x06: // attention
                                Done(w, 0x20, 0, 0);
                                break;
                        }
                        WriteMessage(stream, reply.ToArray());
                    }
                }
                catch (EndOfStreamException) { }
                catch (IOException) { }
                finally
                {
                    tx?.Rollback();
                }
            }
        }

        static (byte type, byte status, byte[] payload) ReadMessage(Stream stream)
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            byte type = 0, status = 0, first = 0;
            do
            {
                stream.ReadExactly(header);
                if (payload.Length == 0)
                {
                    type = header[0];
                    first = header[1];
                }
                status = header[1];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                payload.Write(data);
            }
            while ((status & 0x01) == 0);
            return (type, first, payload.ToArray());
        }

        static void WriteMessage(Stream stream, byte[] payload)
        {
            const int maxData = 8000 - 8;
            byte packetId = 1;
            for (int offset = 0; ; offset += maxData)
            {
                var length = Math.Min(maxData, payload.Length - offset);
                var last = offset + length >= payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, length);
                if (last) break;
            }
        }

        static void Done(BinaryWriter w, ushort status, ushort command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        static string ReadBVarchar(BinaryReader r) => Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));

        static (string name, object value) ReadParameter(BinaryReader r)
        {
            var name = ReadBVarchar(r);
            r.ReadByte(); // status
            var type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    r.ReadByte();
                    var intLength = r.ReadByte();
                    return (name, intLength switch { 0 => null, 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => (object)r.ReadInt64() });
                case 0x68: // BITN
                    r.ReadByte();
                    return (name, r.ReadByte() == 0 ? null : r.ReadByte() != 0);
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    r.ReadBytes(2);
                    var scale = r.ReadByte();
                    var decLength = r.ReadByte();
                    if (decLength == 0) return (name, null);
                    var positive = r.ReadByte() == 1;
                    var bits = new byte[16];
                    r.ReadBytes(decLength - 1).CopyTo(bits, 0);
                    return (name, new decimal(BitConverter.ToInt32(bits, 0), BitConverter.ToInt32(bits, 4), BitConverter.ToInt32(bits, 8), !positive, scale));
                case 0x6F: // DATETIMN
                    r.ReadByte();
                    if (r.ReadByte() == 0) return (name, null);
                    return (name, Epoch.AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() / 0.3));
                case 0xE7: // NVARCHAR
                    r.ReadBytes(7);
                    var byteCount = r.ReadUInt16();
                    return (name, byteCount == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(byteCount)));
                default:
                    // Parameter types other than the five above are not read here, while SQL
                    // Server accepts them.
                    throw new NotSupportedException($"parameter {name}: TDS type 0x{type:X2}");
            }
        }

        void Execute(BinaryWriter w, SqliteConnection db, SqliteTransaction tx, string sql, Dictionary<string, object> args)
        {
            try
            {
                using (var cmd = new SqliteCommand(sql, db, tx))
                {
                    foreach (var arg in args) cmd.Parameters.AddWithValue(arg.Key, arg.Value ?? DBNull.Value);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.FieldCount == 0)
                        {
                            Done(w, 0x10, 0, Math.Max(reader.RecordsAffected, 0));
                            return;
                        }
                        var columns = WriteColumns(w, reader);
                        long rows = 0;
                        for (; reader.Read(); rows++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < columns.Length; i++) WriteValue(w, columns[i], reader, i);
                        }
                        Done(w, 0x10, 0xC1, rows);
                    }
                }
            }
            catch (Exception e)
            {
                // SQLITE_BUSY and SQLITE_LOCKED come through as a deadlock (1205), anything else as a user error (50000)
                var number = e is SqliteException se && (se.SqliteErrorCode == 5 || se.SqliteErrorCode == 6) ? 1205 : 50000;
                Console.Error.WriteLine($"error {number}: {e.Message} in: {sql}");
                w.BaseStream.SetLength(0);
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + e.Message.Length * 2 + 1 + 1 + 4));
                w.Write(number);
                w.Write((byte)1); // state
                w.Write((byte)16); // class: error, the connection stays open
                w.Write((ushort)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                w.Write((byte)0); // server name
                w.Write((byte)0); // procedure name
                w.Write(0); // line
                Done(w, 0x02, 0, 0);
            }
        }

        // column kinds: i int, l bigint, b bit, d decimal(38, scale), t datetime, s nvarchar
        static (char kind, byte scale)[] WriteColumns(BinaryWriter w, SqliteDataReader reader)
        {
            var columns = new (char kind, byte scale)[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                var declared = reader.GetDataTypeName(i).ToLowerInvariant();
                var scale = Regex.Match(declared, @",\s*(\d+)");
                var kind = declared.Contains("bigint") || declared == "integer" ? 'l'
                    : declared.Contains("int") ? 'i'
                    : declared.Contains("bit") ? 'b'
                    : declared.Contains("dec") || declared.Contains("num") || declared == "real" ? 'd'
                    : declared.Contains("date") ? 't'
                    : 's';
                // A declared type without a scale gets scale 4, and every decimal is reported with
                // precision 38, where SQL Server reports the column's own precision and scale.
                columns[i] = (kind, (byte)(scale.Success ? int.Parse(scale.Groups[1].Value) : 4));
                w.Write(0); // user type
                w.Write((ushort)1); // nullable
                switch (columns[i].kind)
                {
                    case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                    case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                    case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                    case 'd': w.Write(new byte[] { 0x6A, 17, 38, columns[i].scale }); break;
                    case 't': w.Write(new byte[] { 0x6F, 8 }); break;
                    default:
                        w.Write((byte)0xE7);
                        // Every other column, whatever its declared type or length, is reported as
                        // nvarchar of 8000 bytes, where SQL Server reports the declared type.
                        w.Write((ushort)8000);
                        w.Write(Collation);
                        break;
                }
                var name = reader.GetName(i);
                w.Write((byte)name.Length);
                w.Write(Encoding.Unicode.GetBytes(name));
            }
            return columns;
        }

        static void WriteValue(BinaryWriter w, (char kind, byte scale) column, SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                if (column.kind == 's') w.Write((ushort)0xFFFF);
                else w.Write((byte)0);
                return;
            }
            switch (column.kind)
            {
                case 'i':
                    w.Write((byte)4);
                    w.Write(reader.GetInt32(i));
                    break;
                case 'l':
                    w.Write((byte)8);
                    w.Write(reader.GetInt64(i));
                    break;
                case 'b':
                    w.Write((byte)1);
                    w.Write(reader.GetBoolean(i));
                    break;
                case 'd':
                    var value = reader.GetDecimal(i);
                    var bits = decimal.GetBits(decimal.Round(Math.Abs(value) * (decimal)Math.Pow(10, column.scale), 0));
                    w.Write((byte)17);
                    w.Write((byte)(value < 0 ? 0 : 1));
                    w.Write(bits[0]);
                    w.Write(bits[1]);
                    w.Write(bits[2]);
                    w.Write(0);
                    break;
                case 't':
                    var time = reader.GetDateTime(i);
                    w.Write((byte)8);
                    w.Write((time.Date - Epoch).Days);
                    // The cast drops any part of a 1/300-second tick, while SQL Server rounds
                    // datetime values to the nearest tick.
                    w.Write((uint)(time.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                default:
                    var text = Encoding.Unicode.GetBytes(reader.GetString(i));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                    break;
            }
        }
    }
}
