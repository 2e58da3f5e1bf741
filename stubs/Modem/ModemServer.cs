// Stand-in for a Hayes modem and its telephone line, which can't be had here: a TCP listener on
// 127.0.0.1 that a serial port reaches through socat. In command mode it answers the AT commands
// ModemConnection sends (AT, ATDT/ATDP and the number, ATH0) with OK; a dial to a number its state
// knows joins the line to that device's TCP address (CONNECT), a busy number answers BUSY and any
// other NO CARRIER, each after two seconds of dialling. On line, "+++" after a second of silence returns to command mode (OK).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace Modem
{
    public class ModemLine
    {
        public string Number;
        public string Address = "127.0.0.1";
        public int Port;
        public bool Busy;
    }

    public class ModemState
    {
        public List<ModemLine> Lines = new List<ModemLine>();
        /// <summary>Each number dialled, in order.</summary>
        public List<string> Dialled = new List<string>();

        public static ModemState Load(string path)
        {
            using (var stream = File.OpenRead(path))
                return (ModemState)new XmlSerializer(typeof(ModemState)).Deserialize(stream);
        }
    }

    public class ModemServer
    {
        /// <summary>The silence before "+++" that makes it an escape (the host waits a second; transit eats some).</summary>
        private static readonly TimeSpan GuardTime = TimeSpan.FromMilliseconds(500);
        /// <summary>How long dialling takes before the modem tells how it went.</summary>
        private static readonly TimeSpan DialTime = TimeSpan.FromSeconds(2);
        private readonly TcpListener _listener;
        private readonly ModemState _state;

        public ModemServer(int port, ModemState state)
        {
            _state = state;
            _listener = new TcpListener(IPAddress.Loopback, port);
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

        private static void Say(Stream host, string text)
        {
            var bytes = Encoding.ASCII.GetBytes("\r\n" + text + "\r\n");
            host.Write(bytes, 0, bytes.Length);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var host = client.GetStream();
                var command = new StringBuilder();
                TcpClient line = null;
                var online = false;
                var escape = 0;
                var lastFromHost = DateTime.Now;
                var buffer = new byte[4096];
                try
                {
                    int n;
                    while ((n = host.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        var silence = DateTime.Now - lastFromHost;
                        lastFromHost = DateTime.Now;
                        if (online)
                        {
                            // "+++" after the guard silence, even if it arrives in pieces, is the escape.
                            escape = buffer.Take(n).All(b => b == '+') && (escape > 0 || silence >= GuardTime) ? escape + n : 0;
                            if (escape == 3)
                            {
                                // Back to command mode; the line stays up until ATH0.
                                online = false;
                                escape = 0;
                                command.Clear();
                                Say(host, "OK");
                            }
                            else if (escape == 0)
                                line.GetStream().Write(buffer, 0, n);
                            continue;
                        }
                        command.Append(Encoding.ASCII.GetString(buffer, 0, n));
                        for (var end = command.ToString().IndexOf('\r'); end >= 0 && !online; end = command.ToString().IndexOf('\r'))
                        {
                            var text = command.ToString(0, end).Trim().ToUpperInvariant();
                            command.Remove(0, end + 1);
                            online = Answer(text, host, ref line);
                        }
                    }
                }
                catch (IOException)
                {
                    // The host or the line went away.
                }
                finally
                {
                    line?.Close();
                }
            }
        }

        /// <summary>One AT command; true when a dial reached its device and the line is joined to the host.</summary>
        private bool Answer(string text, Stream host, ref TcpClient line)
        {
            if (!text.StartsWith("AT"))
                return false;
            if (text.StartsWith("ATD"))
            {
                var number = new string(text.Where(char.IsDigit).ToArray());
                lock (_state)
                    _state.Dialled.Add(number);
                var known = _state.Lines.Find(l => l.Number == number);
                Thread.Sleep(DialTime);
                if (known == null || known.Busy)
                {
                    Say(host, known == null ? "NO CARRIER" : "BUSY");
                    return false;
                }
                try
                {
                    line = new TcpClient(known.Address, known.Port);
                }
                catch (SocketException)
                {
                    Say(host, "NO CARRIER");
                    return false;
                }
                Say(host, "CONNECT 9600");
                var joined = line;
                new Thread(() => Relay(joined, host)) { IsBackground = true }.Start();
                return true;
            }
            if (text.StartsWith("ATH"))
            {
                line?.Close();
                line = null;
            }
            Say(host, "OK");
            return false;
        }

        /// <summary>Hands what the device sends to the host while the line is up.</summary>
        private static void Relay(TcpClient line, Stream host)
        {
            var buffer = new byte[4096];
            try
            {
                int n;
                while ((n = line.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    host.Write(buffer, 0, n);
            }
            catch (Exception)
            {
                // The line was hung up.
            }
        }
    }
}
