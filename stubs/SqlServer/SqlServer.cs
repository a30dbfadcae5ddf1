// A stand-in for Microsoft SQL Server, which can't be had here. It speaks the part of TDS that
// SqlClient uses to log in and to run a statement through sp_executesql, and hands each
// statement, with its parameters, to SQLite (Mono.Data.Sqlite), which does the real work.
// One login, sa; each database is a SQLite file made from a schema script named after it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlServer
    {
        private readonly TcpListener listener;
        private readonly string password;
        private readonly Dictionary<string, string> databases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SqlServer(int port, string dataFolder, string password, IEnumerable<string> schemaScripts)
        {
            this.password = password;
            Directory.CreateDirectory(dataFolder);
            foreach (string script in schemaScripts)
            {
                string name = Path.GetFileNameWithoutExtension(script);
                string file = Path.GetFullPath(Path.Combine(dataFolder, name + ".db"));
                if (!File.Exists(file))
                {
                    using (SqliteConnection db = Open(file))
                    using (SqliteCommand create = new SqliteCommand(File.ReadAllText(script), db))
                    {
                        create.ExecuteNonQuery();
                    }
                }
                databases[name] = file;
            }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        // Arguments: the sa password, then a schema script for each database.
        // Settings: SQLSERVER_PORT (1433 if unset) and SQLSERVER_DATA (the folder "data" if unset).
        public static void Main(string[] args)
        {
            string port = Environment.GetEnvironmentVariable("SQLSERVER_PORT");
            SqlServer server = new SqlServer(port == null ? 1433 : int.Parse(port),
                Environment.GetEnvironmentVariable("SQLSERVER_DATA") ?? "data", args[0], args.Skip(1));
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private static SqliteConnection Open(string file)
        {
            SqliteConnection db = new SqliteConnection("Data Source=" + file);
            db.Open();
            return db;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (BinaryReader reader = new BinaryReader(stream))
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = Read(reader, out type)) != null)
                    {
                        // Messages of any other type, such as a plain SQL batch or an attention,
                        // get no reply here, whereas SQL Server answers each of them.
                        if (type == 0x12)
                            Send(stream, PreLogin());
                        else if (type == 0x10)
                            Send(stream, Login(message, out db));
                        else if (type == 0x03 && db != null)
                            Send(stream, Execute(db, message));
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
                finally
                {
                    if (db != null)
                        db.Dispose();
                }
            }
        }

        // A message may span several packets: an 8-byte header each, length big-endian, and
        // status bit 0x01 on the last.
        private static byte[] Read(BinaryReader reader, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header;
            do
            {
                header = reader.ReadBytes(8);
                if (header.Length < 8)
                {
                    type = 0;
                    return null;
                }
                byte[] body = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] reply)
        {
            const int Size = 4088;
            for (int at = 0, id = 1; at < reply.Length; at += Size, id++)
            {
                int length = Math.Min(Size, reply.Length - at);
                bool last = at + length == reply.Length;
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 };
                stream.Write(header, 0, header.Length);
                stream.Write(reply, at, length);
            }
        }

        // VERSION, and ENCRYPTION 0x02: not supported, so no TLS follows.
        private static byte[] PreLogin()
        {
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
        }

        private byte[] Login(byte[] message, out SqliteConnection db)
        {
            db = null;
            string user = Field(message, 40);
            string database = Field(message, 68);
            int offset = BitConverter.ToUInt16(message, 44);
            byte[] secret = new byte[BitConverter.ToUInt16(message, 46) * 2];
            for (int i = 0; i < secret.Length; i++)
            {
                int b = message[offset + i] ^ 0xA5;
                secret[i] = (byte)(b << 4 | b >> 4);
            }
            string file;
            if (!user.Equals("sa", StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(secret) != password)
                return Failure(0xFD, 18456, 14, "Login failed for user '" + user + "'.");
            if (!databases.TryGetValue(database, out file))
                return Failure(0xFD, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            db = Open(file);
            // SQL Server finds dbo.Table as Table: the same file stands as the schema dbo too.
            using (SqliteCommand attach = new SqliteCommand("ATTACH DATABASE @file AS dbo", db))
            {
                attach.Parameters.AddWithValue("@file", file);
                attach.ExecuteNonQuery();
            }
            return Reply(w =>
            {
                Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, "master"); });
                // The SQL collation: LCID 1033, code page 1252.
                Token(w, 0xE3, t => { t.Write((byte)7); t.Write(new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); });
                Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 1, 0, 0, 0 }); });
                Done(w, 0xFD, 0, 0);
            });
        }

        private static string Field(byte[] message, int at)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), BitConverter.ToUInt16(message, at + 2) * 2);
        }

        // An RPC call of sp_executesql: the statement, its parameter list, then the parameters.
        private static byte[] Execute(SqliteConnection db, byte[] message)
        {
            int at = BitConverter.ToInt32(message, 0) + 6;
            using (SqliteCommand command = new SqliteCommand(db))
            {
                for (int index = 0; at < message.Length; index++)
                {
                    string name = Encoding.Unicode.GetString(message, at + 1, message[at] * 2);
                    at += 1 + message[at] * 2 + 1;
                    byte type = message[at++];
                    object value;
                    // Any parameter that is not IMAGE is read as character data here, whereas SQL
                    // Server decodes every TDS type, such as integers and dates.
                    if (type == 0x22)
                    {
                        // IMAGE: maximum length, length, bytes
                        int length = BitConverter.ToInt32(message, at + 4);
                        value = message.Skip(at + 8).Take(length).ToArray();
                        at += 8 + length;
                    }
                    else
                    {
                        // NVARCHAR or BIGVARCHAR: maximum length, collation, length, characters
                        int length = BitConverter.ToUInt16(message, at + 7);
                        value = (type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(message, at + 9, length);
                        at += 9 + length;
                    }
                    if (index == 0)
                        command.CommandText = (string)value;
                    else if (index > 1)
                        command.Parameters.AddWithValue(name, value);
                }
                try
                {
                    // Only a count of changed rows comes back, so a SELECT gets no column metadata
                    // or rows, unlike SQL Server, which streams its result set.
                    int rows = command.ExecuteNonQuery();
                    return Reply(w => Done(w, 0xFE, 0x10, rows));
                }
                catch (SqliteException e)
                {
                    // Every SQLite error is reported as number 50000, severity 16, with SQLite's
                    // own text, where SQL Server gives its own number and message, such as 208 for
                    // an unknown table.
                    return Failure(0xFE, 50000, 16, e.Message);
                }
            }
        }

        private static byte[] Failure(byte done, int number, byte severity, string text)
        {
            return Reply(w =>
            {
                Token(w, 0xAA, t =>
                {
                    t.Write(number);
                    t.Write((byte)1);
                    t.Write(severity);
                    t.Write((ushort)text.Length);
                    t.Write(Encoding.Unicode.GetBytes(text));
                    BVarChar(t, "localhost");
                    BVarChar(t, "");
                    t.Write(1);
                });
                Done(w, done, 0x02, 0);
            });
        }

        private static void Done(BinaryWriter w, byte token, ushort status, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            byte[] data = Reply(body);
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data);
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static byte[] Reply(Action<BinaryWriter> write)
        {
            MemoryStream reply = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(reply))
            {
                write(w);
            }
            return reply.ToArray();
        }
    }
}
