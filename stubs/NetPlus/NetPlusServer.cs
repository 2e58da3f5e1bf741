// Stand-in for a NetPlus network module, which can't be had here: UDP on 127.0.0.1:64000 (the port
// NetPlus fixes). A 16-byte command packet (code high byte first, data from byte 4, XOR of bytes 0-13
// in bytes 14-15) with the read-address code 01FE is answered with a packet of the same layout whose
// data is the module's address; other packets go unanswered. Written from what NetPlus sends.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;

namespace NetPlus
{
    public class NetPlusState
    {
        public string IpAddress = "127.0.0.1";
        /// <summary>How many read-address commands it answered.</summary>
        public int Reads;

        [XmlIgnore] public string FilePath;

        public static NetPlusState Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var state = (NetPlusState)new XmlSerializer(typeof(NetPlusState)).Deserialize(stream);
                state.FilePath = path;
                return state;
            }
        }

        public void Save()
        {
            if (FilePath == null) return;
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(NetPlusState)).Serialize(stream, this);
        }
    }

    public class NetPlusServer
    {
        private const ushort ReadAddress = 0x1FE;
        private readonly NetPlusState _state;
        private readonly UdpClient _udp;

        public NetPlusServer(NetPlusState state, int port = 64000)
        {
            _state = state;
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        }

        public static byte[] Packet(ushort code, byte[] data)
        {
            var packet = new byte[16];
            packet[0] = (byte)(code >> 8);
            packet[1] = (byte)code;
            data?.CopyTo(packet, 4);
            packet[15] = packet.Take(14).Aggregate((byte)0, (x, b) => (byte)(x ^ b));
            return packet;
        }

        public void Start()
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        var command = _udp.Receive(ref remote);
                        if (command.Length != 16 || !command.SequenceEqual(Packet((ushort)(command[0] << 8 | command[1]), command.Skip(4).Take(10).ToArray()))
                            || (command[0] << 8 | command[1]) != ReadAddress)
                            continue;
                        var reply = Packet(ReadAddress, IPAddress.Parse(_state.IpAddress).GetAddressBytes());
                        lock (_state)
                        {
                            _state.Reads++;
                            _state.Save();
                        }
                        _udp.Send(reply, reply.Length, remote);
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // The port was closed.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _udp.Close();
        }
    }
}
