// Stand-in for a Tibbo DS serial device server, which can't be had here: its UDP programming port
// (32767 as TibboDS and TibboDSManager fix it, on 127.0.0.1) answers the echo X with its state line,
// the login L<password>, the logout O, the S... setters, GBR and E (reset, which answers nothing);
// its TCP data port answers the in-band login and logout that TCPIPConnection makes on a protected
// connection (STX, command, CR, outside HDLC frames) and passes every other byte on to the device
// behind it (Target) and back. Each setting it is sent is kept in its state file. Written from what TibboDS and
// TCPIPConnection send and read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace TibboDS
{
    public class TibboSetting
    {
        [XmlAttribute] public string Name;
        [XmlText] public string Value;
    }

    public class TibboDSState
    {
        public string Mac = "0.36.119.87.1.39";
        public int DataPort = 1001;
        /// <summary>The device on the module's serial side, as host:port; empty for none.</summary>
        public string Target = "";
        public string Password = "";
        public string Owner = "site";
        public string Device = "clock";
        /// <summary>Each setting as the last S... command gave it (SPW, SCT, STP, SRM, SSF, SDL, SSI, SFC, SDT, SBR, SPR, SBB, SML, SMD, SIP).</summary>
        public List<TibboSetting> Settings = new List<TibboSetting>();
        public int Resets;

        [XmlIgnore] public string FilePath;

        public string Setting(string name) => Settings.Find(s => s.Name == name)?.Value;

        public static TibboDSState Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var state = (TibboDSState)new XmlSerializer(typeof(TibboDSState)).Deserialize(stream);
                state.FilePath = path;
                return state;
            }
        }

        public void Save()
        {
            if (FilePath == null) return;
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(TibboDSState)).Serialize(stream, this);
        }
    }

    public class TibboDSServer
    {
        private static readonly Encoding Text = Encoding.GetEncoding(1252);
        private readonly TibboDSState _state;
        private readonly UdpClient _programming;
        private readonly TcpListener _data;
        private readonly object _lock = new object();
        private bool _loggedIn;
        private int _dataConnections;

        public TibboDSServer(TibboDSState state, int programmingPort = 32767)
        {
            _state = state;
            _programming = new UdpClient(new IPEndPoint(IPAddress.Loopback, programmingPort));
            _data = new TcpListener(IPAddress.Loopback, state.DataPort);
        }

        public int DataPort => ((IPEndPoint)_data.LocalEndpoint).Port;

        public void Start()
        {
            _data.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        var command = Text.GetString(_programming.Receive(ref remote));
                        string reply;
                        lock (_lock)
                        {
                            reply = Answer(command);
                            _state.Save();
                        }
                        if (reply != null)
                        {
                            var bytes = Text.GetBytes(reply);
                            _programming.Send(bytes, bytes.Length, remote);
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // The port was closed.
                }
            }) { IsBackground = true }.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = _data.AcceptTcpClient();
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
            _programming.Close();
            _data.Stop();
        }

        /// <summary>The state line: A, MAC, data port, the mode flags, the overflow flags, owner and device name.</summary>
        private string Echo() => "A" + _state.Mac + "/" + _state.DataPort + "/*U*M" + (_dataConnections > 0 ? "C" : "*") + "/**/" + _state.Owner + "/" + _state.Device;

        private string Answer(string command)
        {
            if (command == "X") return Echo();
            if (command.StartsWith("L"))
            {
                _loggedIn = command.Substring(1) == _state.Password;
                return _loggedIn ? "A" : "D";
            }
            if (!_loggedIn) return "D";
            if (command == "O")
            {
                _loggedIn = false;
                return "A";
            }
            if (command == "E")
            {
                // The module restarts: no reply, and the login is gone.
                _loggedIn = false;
                _state.Resets++;
                return null;
            }
            if (command == "GBR") return "A" + (_state.Setting("SBR") ?? "0");
            if (command.Length < 3 || command[0] != 'S') return "R";
            var name = command.Substring(0, 3);
            _state.Settings.RemoveAll(s => s.Name == name);
            _state.Settings.Add(new TibboSetting { Name = name, Value = command.Substring(3) });
            if (name == "SPW") _state.Password = command.Substring(3);
            return "A";
        }

        private void Serve(TcpClient client)
        {
            TcpClient device = null;
            Interlocked.Increment(ref _dataConnections);
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var inFrame = false;
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        // Outside an HDLC frame, STX starts an in-band command that ends at CR.
                        if (b == 0x02 && !inFrame)
                        {
                            var command = new StringBuilder();
                            while ((b = stream.ReadByte()) >= 0 && b != '\r')
                                command.Append((char)b);
                            var text = command.ToString();
                            // The login is answered STX, A or D, CR; the logout with a bare A, the one byte TibboDS reads.
                            var reply = text.StartsWith("L") ? "\x02" + (text.Substring(1) == _state.Password ? "A" : "D") + "\r" : text == "O" ? "A" : "\x02R\r";
                            var bytes = Text.GetBytes(reply);
                            stream.Write(bytes, 0, bytes.Length);
                            continue;
                        }
                        if (b == 0x7E) inFrame = !inFrame;
                        if (device == null)
                        {
                            if (_state.Target == "") continue;
                            var target = _state.Target.Split(':');
                            device = new TcpClient(target[0], int.Parse(target[1])) { NoDelay = true };
                            var deviceStream = device.GetStream();
                            new Thread(() =>
                            {
                                try
                                {
                                    deviceStream.CopyTo(stream);
                                }
                                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                                {
                                    // Either side went away.
                                }
                            }) { IsBackground = true }.Start();
                        }
                        device.GetStream().WriteByte((byte)b);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                // Either side went away.
            }
            finally
            {
                device?.Close();
                Interlocked.Decrement(ref _dataConnections);
            }
        }
    }
}
