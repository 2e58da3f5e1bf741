// Stand-in for the SQL Server that the Winkart, Restaurant and DumpService sites use, which can't be
// had here: a TDS listener on 127.0.0.1 that System.Data.SqlClient can log in to with any user.
// It records each batch and each parameter name and value it receives in its log file, answers a
// statement with done, and answers a query with the rows of the data file of the first table the
// query reads from (<data folder>/<table>.csv, first line the column names as the query names
// them). It computes nothing else: no statement changes anything.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener _listener;
        private readonly string _dataFolder;
        private readonly string _logFile;
        private readonly object _logLock = new object();

        public TdsServer(int port, string dataFolder, string logFile)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _dataFolder = dataFolder;
            _logFile = logFile;
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The listener was stopped, during an accept or between two.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte type;
                        var message = ReadMessage(stream, out type);
                        if (message == null)
                            return;
                        switch (type)
                        {
                            case 0x12:
                                Send(stream, PreLogin());
                                break;
                            case 0x10:
                                Send(stream, LoginAck());
                                break;
                            case 0x01:
                                Send(stream, Batch(SqlText(message, SkipAllHeaders(message)), new List<KeyValuePair<string, string>>()));
                                break;
                            case 0x03:
                                Send(stream, Rpc(message));
                                break;
                            case 0x06:
                                Send(stream, Done(0x0020, 0));
                                break;
                            default:
                                return;
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        #region Packets

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// The payload of one message, joined from its packets up to the one marked last.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            type = 0;
            var payload = new List<byte>();
            while (true)
            {
                var header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                var length = (header[2] << 8) | header[3];
                var body = ReadExactly(stream, length - 8);
                if (body == null) return null;
                payload.AddRange(body);
                if ((header[1] & 0x01) != 0)
                    return payload.ToArray();
            }
        }

        private static void Send(Stream stream, byte[] payload)
        {
            var id = 1;
            for (var offset = 0; offset < payload.Length || offset == 0; offset += PacketSize - 8)
            {
                var size = Math.Min(PacketSize - 8, payload.Length - offset);
                var last = offset + size >= payload.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = (byte)id++;
                Array.Copy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }

        #endregion

        #region Login

        /// <summary>
        /// Version 15.0, encryption not supported, so the session is never encrypted.
        /// </summary>
        private static byte[] PreLogin()
        {
            // Option, offset and length: version, encryption, instance, thread id (empty), MARS.
            return new byte[]
            {
                0x00, 0, 26, 0, 6,
                0x01, 0, 32, 0, 1,
                0x02, 0, 33, 0, 1,
                0x03, 0, 34, 0, 0,
                0x04, 0, 34, 0, 1,
                0xFF,
                0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00,
                0x02,
                0x00,
                0x00
            };
        }

        private static byte[] LoginAck()
        {
            var tokens = new List<byte>();
            // The collation that the client sends its text parameters with.
            tokens.Add(0xE3);
            tokens.AddRange(UShort(1 + 1 + Collation.Length + 1));
            tokens.Add(7);
            tokens.Add((byte)Collation.Length);
            tokens.AddRange(Collation);
            tokens.Add(0);

            var name = Encoding.Unicode.GetBytes("SqlServerStandIn");
            tokens.Add(0xAD);
            tokens.AddRange(UShort(1 + 4 + 1 + name.Length + 4));
            tokens.Add(1);
            tokens.AddRange(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            tokens.Add((byte)(name.Length / 2));
            tokens.AddRange(name);
            tokens.AddRange(new byte[] { 15, 0, 0x07, 0xD0 });
            tokens.AddRange(Done(0, 0));
            return tokens.ToArray();
        }

        #endregion

        #region Requests

        private static byte[] UShort(int value)
        {
            return new[] { (byte)value, (byte)(value >> 8) };
        }

        private static int SkipAllHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static string SqlText(byte[] message, int offset)
        {
            return Encoding.Unicode.GetString(message, offset, message.Length - offset);
        }

        /// <summary>
        /// sp_executesql: the statement, the parameter declarations, then each parameter, all of
        /// them text.
        /// </summary>
        private byte[] Rpc(byte[] message)
        {
            var position = SkipAllHeaders(message);
            var nameLength = BitConverter.ToUInt16(message, position);
            position += 2;
            position += nameLength == 0xFFFF ? 2 : nameLength * 2;
            position += 2;
            var values = new List<KeyValuePair<string, string>>();
            while (position < message.Length)
            {
                var name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
                position += 1 + message[position] * 2 + 1;
                values.Add(new KeyValuePair<string, string>(name, ReadValue(message, ref position)));
            }
            var statement = values.Count > 0 ? values[0].Value : "";
            return Batch(statement, values.Skip(2).ToList());
        }

        /// <summary>
        /// A text value (NVARCHAR, VARCHAR or their long forms) or a whole number.
        /// </summary>
        private static string ReadValue(byte[] message, ref int position)
        {
            var type = message[position++];
            switch (type)
            {
                case 0xE7:
                case 0xA7:
                    var maxLength = BitConverter.ToUInt16(message, position);
                    position += 2 + 5;
                    var encoding = type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252);
                    if (maxLength == 0xFFFF)
                    {
                        var total = BitConverter.ToUInt64(message, position);
                        position += 8;
                        if (total == ulong.MaxValue) return null;
                        var text = new List<byte>();
                        for (var chunk = BitConverter.ToInt32(message, position); chunk > 0; chunk = BitConverter.ToInt32(message, position))
                        {
                            text.AddRange(message.Skip(position + 4).Take(chunk));
                            position += 4 + chunk;
                        }
                        position += 4;
                        return encoding.GetString(text.ToArray());
                    }
                    var length = BitConverter.ToUInt16(message, position);
                    position += 2;
                    if (length == 0xFFFF) return null;
                    var value = encoding.GetString(message, position, length);
                    position += length;
                    return value;
                case 0x26:
                    position++;
                    var size = message[position++];
                    long number = 0;
                    for (var i = size - 1; i >= 0; i--)
                        number = (number << 8) | message[position + i];
                    position += size;
                    return size == 0 ? null : number.ToString();
                default:
                    // A parameter of any other type, such as a date or a bit, throws here and the
                    // connection is closed by Serve, where SQL Server would take it.
                    throw new IOException("Parameter type " + type + " is not read by the stand-in.");
            }
        }

        private byte[] Batch(string sql, List<KeyValuePair<string, string>> parameters)
        {
            lock (_logLock)
            {
                File.AppendAllText(_logFile, "-- batch" + Environment.NewLine + sql + Environment.NewLine +
                    string.Concat(parameters.Select(p => "-- " + p.Key + " = " + p.Value + Environment.NewLine)));
            }
            // A batch counts as a query only when it holds a select and no update, insert or
            // delete, and it then gets one result set at most. SQL Server runs every statement of
            // a batch and answers each select with its own result set, so an insert that reads
            // through a select gets no rows here.
            var isQuery = Regex.IsMatch(sql, @"\bselect\b", RegexOptions.IgnoreCase) &&
                          !Regex.IsMatch(sql, @"\b(update|insert|delete)\b", RegexOptions.IgnoreCase);
            // A statement is answered with a row count of 0, whatever it names, where SQL Server
            // reports how many rows it changed.
            return isQuery ? Rows(sql) : Done(0x0010, 0);
        }

        /// <summary>
        /// The data file of the first table that the query reads from, all columns as text.
        /// </summary>
        private byte[] Rows(string sql)
        {
            // The table name is taken from the first from clause only. The where clause, joins and
            // ordering are ignored, so every row of the file comes back, unlike SQL Server.
            var table = Regex.Match(sql, @"\bfrom\s+([\w.\[\]]+)", RegexOptions.IgnoreCase).Groups[1].Value.Split('.').Last().Trim('[', ']');
            var file = Directory.GetFiles(_dataFolder, "*.csv").FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), table, StringComparison.OrdinalIgnoreCase));
            var lines = file == null ? new string[0] : File.ReadAllLines(file, Encoding.UTF8).Where(l => l.Length > 0).ToArray();
            // A table with no data file, or with an empty one, gets a done with no rows, where SQL
            // Server answers an unknown table with an invalid object name error.
            if (lines.Length == 0)
                return Done(0x0010, 0);
            var columns = lines[0].Split(',');
            var tokens = new List<byte> { 0x81 };
            tokens.AddRange(UShort(columns.Length));
            foreach (var column in columns)
            {
                // Every column is described as a nullable NVARCHAR(8000) in the fixed collation,
                // whatever type the real table gives it, so a reader that expects a number or a
                // date gets text.
                tokens.AddRange(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7 });
                tokens.AddRange(UShort(8000));
                tokens.AddRange(Collation);
                tokens.Add((byte)column.Length);
                tokens.AddRange(Encoding.Unicode.GetBytes(column));
            }
            foreach (var line in lines.Skip(1))
            {
                tokens.Add(0xD1);
                var values = line.Split(',');
                for (var i = 0; i < columns.Length; i++)
                {
                    var value = Encoding.Unicode.GetBytes(i < values.Length ? values[i] : "");
                    tokens.AddRange(UShort(value.Length));
                    tokens.AddRange(value);
                }
            }
            tokens.AddRange(Done(0x0010, lines.Length - 1));
            return tokens.ToArray();
        }

        private static byte[] Done(int status, long rowCount)
        {
            var done = new List<byte> { 0xFD };
            done.AddRange(UShort(status));
            done.AddRange(UShort(0xC1));
            done.AddRange(BitConverter.GetBytes(rowCount));
            return done.ToArray();
        }

        #endregion
    }
}
