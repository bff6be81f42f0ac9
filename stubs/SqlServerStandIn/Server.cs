// A plain stand-in for Microsoft SQL Server, which can't be had here: a small TDS server on 127.0.0.1 that
// takes the SQL logins given with --login (Windows logins without checking who they are) and keeps, for each
// database given with --database, one log file whose size DBCC SHRINKFILE brings down to the space it uses.
// SqlServerStandIn --port N --login NAME:PASSWORD[:noperm] ... --database NAME:LOG_MB:USED_PERCENT ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
public class LogFile
{
    public double SizeMB, UsedMB;
}

public class Server
{
    private readonly Dictionary<string, string> Logins = new Dictionary<string, string>();
    private readonly HashSet<string> NoPermission = new HashSet<string>();
    public readonly Dictionary<string, LogFile> Databases = new Dictionary<string, LogFile>(StringComparer.OrdinalIgnoreCase);
    public int Port;

    public static void Main(string[] args) {
        Server server = Start(args);
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
        Thread.Sleep(Timeout.Infinite);
    }

    public static Server Start(string[] args) {
        Server server = new Server();
        for (int i = 0; i + 1 < args.Length; i += 2) {
            string[] parts = args[i + 1].Split(':');
            if (args[i] == "--port")
                server.Port = int.Parse(parts[0]);
            else if (args[i] == "--login") {
                server.Logins[parts[0]] = parts[1];
                if (parts.Length > 2 && parts[2] == "noperm")
                    server.NoPermission.Add(parts[0]);
            }
            else if (args[i] == "--database") {
                double size = double.Parse(parts[1]);
                server.Databases[parts[0]] = new LogFile { SizeMB = size, UsedMB = size * double.Parse(parts[2]) / 100 };
            }
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, server.Port);
        listener.Start();
        server.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() => {
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => server.Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return server;
    }

    // One connection: PRELOGIN, LOGIN7, then any number of RPC and SQL batch messages.
    private void Serve(TcpClient client) {
        string login = null;
        using (client) {
            Stream stream = client.GetStream();
            try {
                while (true) {
                    int type;
                    byte[] message = Read(stream, out type);
                    // Other message types, such as an attention, get no reply here, unlike SQL
                    // Server, which acknowledges an attention with a DONE token carrying the
                    // attention bit.
                    if (type == 0x12)
                        Send(stream, PreLoginReply());
                    else if (type == 0x10)
                        Send(stream, Login(message, out login));
                    else if (type == 0x03 || type == 0x01)
                        Send(stream, Execute(message, type, login));
                }
            }
            catch (IOException) {
            }
        }
    }

    private static byte[] Read(Stream stream, out int type) {
        MemoryStream message = new MemoryStream();
        byte[] header;
        do {
            header = ReadExactly(stream, 8);
            byte[] payload = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
            message.Write(payload, 0, payload.Length);
        } while ((header[1] & 0x01) == 0);
        type = header[0];
        return message.ToArray();
    }

    private static byte[] ReadExactly(Stream stream, int count) {
        byte[] buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) == 0)
                throw new IOException("connection closed");
        return buffer;
    }

    private static void Send(Stream stream, byte[] payload) {
        int length = payload.Length + 8;
        // Every reply goes out as one packet marked last, unlike SQL Server, which splits a reply
        // larger than the negotiated packet size over several packets.
        byte[] header = { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 };
        stream.Write(header, 0, 8);
        stream.Write(payload, 0, payload.Length);
    }

    // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, then their data.
    private static byte[] PreLoginReply() {
        byte[] reply = new byte[26 + 9];
        int[] lengths = { 6, 1, 1, 0, 1 };
        int offset = 26;
        for (int i = 0; i < 5; i++) {
            reply[i * 5] = (byte)i;
            reply[i * 5 + 2] = (byte)offset;
            reply[i * 5 + 4] = (byte)lengths[i];
            offset += lengths[i];
        }
        reply[25] = 0xFF;
        reply[26] = 15;
        reply[32] = 0x02;
        return reply;
    }

    private byte[] Login(byte[] message, out string login) {
        int start = BitConverter.ToUInt16(message, 44);
        for (int i = start; i < start + BitConverter.ToUInt16(message, 46) * 2; i++) {
            int b = message[i] ^ 0xA5;
            message[i] = (byte)(b << 4 | b >> 4);
        }
        string user = Text(message, 40), password = Text(message, 44), database = Text(message, 68);
        string known;
        bool windows = (message[25] & 0x80) != 0;
        login = windows ? "Windows login" : user;
        MemoryStream reply = new MemoryStream();
        BinaryWriter w = new BinaryWriter(reply);
        ushort status = 0x0002;
        // An empty database name in LOGIN7 is refused with error 4060 here, unlike SQL Server,
        // which then opens the login's default database.
        if (!windows && !(Logins.TryGetValue(user, out known) && known == password))
            Error(w, 18456, 14, "Login failed for user '" + user + "'.");
        else if (!Databases.ContainsKey(database))
            Error(w, 4060, 14, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
        else {
            Token(w, 0xE3, t => { t.Write((byte)1); VarChar(t, database); VarChar(t, "master"); });
            Token(w, 0xE3, t => { t.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); });
            Token(w, 0xAD, t => { t.Write(new byte[] { 1, 0x74, 0, 0, 0x04 }); VarChar(t, "SqlServerStandIn"); t.Write(new byte[] { 15, 0, 0, 0 }); });
            status = 0;
        }
        Done(w, 0xFD, status);
        Console.WriteLine((status == 0 ? "login taken: " : "login refused: ") + login + " to " + database);
        return reply.ToArray();
    }

    // A (offset, length in characters) pair at the given place of LOGIN7, read as UTF-16 text.
    private static string Text(byte[] message, int at) {
        return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), BitConverter.ToUInt16(message, at + 2) * 2);
    }

    private byte[] Execute(byte[] message, int type, string login) {
        BinaryReader r = new BinaryReader(new MemoryStream(message));
        r.ReadBytes(r.ReadInt32() - 4);
        Dictionary<string, string> parameters = new Dictionary<string, string>();
        string statement = null;
        if (type == 0x01)
            statement = Encoding.Unicode.GetString(r.ReadBytes(message.Length - (int)r.BaseStream.Position));
        else {
            r.ReadBytes(6);
            while (r.BaseStream.Position < message.Length) {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadBytes(2);
                parameters[name] = Value(r, r.ReadUInt16());
                statement = statement ?? parameters[name];
            }
        }
        MemoryStream reply = new MemoryStream();
        BinaryWriter w = new BinaryWriter(reply);
        ushort status = 0;
        string database;
        LogFile log;
        int plain;
        // Apart from the errors below, a statement gets only a DONE token: DBCC SQLPERF returns no
        // rows here, unlike SQL Server, whose LOGSPACE option returns one row per database.
        if (statement.Contains("DBCC SQLPERF") && NoPermission.Contains(login)) {
            Error(w, 297, 16, "The user does not have permission to perform this action.");
            status = 0x0002;
        }
        else if (statement.Contains("N'USE ' + @databaseName") && parameters.TryGetValue("@dbName", out database)
                 && (plain = Regex.Match(database, @"^[\p{L}_@#][\p{L}\p{Nd}_@#$]*").Length) < database.Length) {
            // The batch runs "USE " + the name as it stands, which then must be a plain identifier.
            Error(w, 102, 15, "Incorrect syntax near '" + database[plain] + "'.");
            status = 0x0002;
        }
        else if (statement.Contains("DBCC SHRINKFILE") && parameters.TryGetValue("@dbName", out database) && Databases.TryGetValue(database, out log))
            lock (log) {
                double before = log.SizeMB;
                // Any target size in the statement is ignored and the log always drops to its used
                // space rounded up to whole MB, unlike SQL Server, which shrinks toward the given
                // target.
                log.SizeMB = Math.Ceiling(log.UsedMB);
                Console.WriteLine("log of " + database + " shrunk from " + before + " MB to " + log.SizeMB + " MB");
            }
        Done(w, (byte)(type == 0x03 ? 0xFE : 0xFD), status);
        return reply.ToArray();
    }

    // An NVARCHAR value after its type's maximum length and collation: u16-counted, or PLP chunks for 0xFFFF.
    private static string Value(BinaryReader r, int maxLength) {
        r.ReadBytes(5);
        if (maxLength != 0xFFFF)
            return Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16()));
        r.ReadUInt64();
        StringBuilder value = new StringBuilder();
        for (int chunk; (chunk = r.ReadInt32()) != 0; )
            value.Append(Encoding.Unicode.GetString(r.ReadBytes(chunk)));
        return value.ToString();
    }

    private static void Error(BinaryWriter w, int number, byte severity, string text) {
        Token(w, 0xAA, t => {
            t.Write(number);
            t.Write((byte)1);
            t.Write(severity);
            t.Write((ushort)text.Length);
            t.Write(Encoding.Unicode.GetBytes(text));
            VarChar(t, "SqlServerStandIn");
            VarChar(t, "");
            t.Write(1);
        });
    }

    private static void Done(BinaryWriter w, byte token, ushort status) {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(0L);
    }

    private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body) {
        MemoryStream data = new MemoryStream();
        body(new BinaryWriter(data));
        w.Write(token);
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    private static void VarChar(BinaryWriter w, string text) {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }
}
}
