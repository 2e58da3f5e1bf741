// Stand-in for an online card encoder, which can't be had here: a TCP listener on 127.0.0.1 (port
// 1001 as OnlineEncoder takes by default, or the one given), reached directly or through the socat
// serial bridge. Once a PC is on the line it pushes each card read its state holds as one GNetPlus
// packet from address 0 (SOH, 00, 12, length, the card's digits, CRC16 high byte first): 15 bytes
// for a 9-digit card, 17 for an 11-digit one, one packet per send. Written from what OnlineEncoder
// reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace OnlineEncoder
{
    public class OnlineEncoderState
    {
        /// <summary>The cards read, in order, each pushed once.</summary>
        public List<string> Cards = new List<string>();
        /// <summary>Milliseconds between two reads.</summary>
        public int Interval = 300;

        [XmlIgnore] public string FilePath;

        public static OnlineEncoderState Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var state = (OnlineEncoderState)new XmlSerializer(typeof(OnlineEncoderState)).Deserialize(stream);
                state.FilePath = path;
                return state;
            }
        }

        public void Save()
        {
            if (FilePath == null) return;
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(OnlineEncoderState)).Serialize(stream, this);
        }
    }

    public class OnlineEncoderServer
    {
        private readonly TcpListener _listener;
        private readonly OnlineEncoderState _state;

        public OnlineEncoderServer(int port, OnlineEncoderState state)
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
                        new Thread(() => Push(client)) { IsBackground = true }.Start();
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

        public static byte[] Packet(string card)
        {
            var packet = new List<byte> { 0x01, 0x00, 0x12, (byte)card.Length };
            packet.AddRange(Encoding.ASCII.GetBytes(card));
            ushort crc = 0xFFFF;
            foreach (var b in packet.Skip(1))
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            packet.Add((byte)(crc >> 8));
            packet.Add((byte)crc);
            return packet.ToArray();
        }

        private void Push(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        Thread.Sleep(_state.Interval);
                        string card;
                        lock (_state)
                        {
                            if (_state.Cards.Count == 0) break;
                            card = _state.Cards[0];
                        }
                        var packet = Packet(card);
                        stream.Write(packet, 0, packet.Length);
                        lock (_state)
                        {
                            _state.Cards.RemoveAt(0);
                            _state.Save();
                        }
                    }
                    // The line stays open until the PC leaves.
                    while (stream.ReadByte() >= 0) { }
                }
                catch (IOException)
                {
                    // The PC went away.
                }
            }
        }
    }
}
