// Stand-in for a GNetPlus Mifare card reader and the cards in its field, which can't be had here: a
// TCP listener on 127.0.0.1 that a serial port reaches through socat
// (socat pty,raw,echo=0,link=COM6 tcp:127.0.0.1:<port>). It answers the frames TorleTor's
// MifareEncoder sends (SOH, address, function, length, data, CRC16 high byte first) with ACK (06) and
// the data or NAK (15) and an error code, from the state in MifareReaderState, which it keeps in its
// settings file; and the factory frames (BA, length, function, data, XOR). Written from what
// MifareEncoder sends and expects; function codes follow its CommandsFuncCode, error codes
// GNetPlus.GNetPlusResults.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using TorleTor;

namespace MifareReader
{
    public class MifareBlock
    {
        [XmlAttribute] public int Number;
        [XmlText] public string Data;
    }

    public class MifareSector
    {
        [XmlAttribute] public int Number;
        public string KeyA = "FFFFFFFFFFFF";
        public string KeyB = "FFFFFFFFFFFF";
    }

    /// <summary>A Mifare 1K card: 16 sectors of 4 blocks, the last of each the sector trailer.</summary>
    public class MifareCard
    {
        public string Uid;
        public MifareClass Type = MifareClass.MIFARE_1K;
        public List<MifareSector> Sectors = new List<MifareSector>();
        public List<MifareBlock> Blocks = new List<MifareBlock>();
        [XmlIgnore] public bool Halted;

        public MifareSector Sector(int number)
        {
            var sector = Sectors.Find(s => s.Number == number);
            if (sector == null) Sectors.Add(sector = new MifareSector { Number = number });
            return sector;
        }

        public byte[] Read(int block)
        {
            var data = Blocks.Find(b => b.Number == block)?.Data;
            // A block never written reads here as sixteen zero bytes, so block 0 carries no UID or
            // manufacturer data, unlike a real Mifare Classic card, whose block 0 holds them from
            // the factory.
            return data == null ? new byte[16] : Enumerable.Range(0, 16).Select(i => Convert.ToByte(data.Substring(i * 2, 2), 16)).ToArray();
        }

        public void Write(int block, byte[] data)
        {
            // Any block takes a write here, block 0 included, whereas the manufacturer block of a
            // real Mifare Classic card cannot be written and every other write is bound by the
            // access bits in the sector trailer, which this stub stores but never checks.
            Blocks.RemoveAll(b => b.Number == block);
            Blocks.Add(new MifareBlock { Number = block, Data = BitConverter.ToString(data).Replace("-", "") });
            if (block % 4 != 3) return;
            // A sector trailer holds key A (bytes 0-5), the access bits and key B (bytes 10-15).
            Sector(block / 4).KeyA = BitConverter.ToString(data, 0, 6).Replace("-", "");
            Sector(block / 4).KeyB = BitConverter.ToString(data, 10, 6).Replace("-", "");
        }
    }

    public class SavedKey
    {
        public MifareDeviceKeyType KeyType;
        public int Sector;
        public string Key;
    }

    public class MifareReaderState
    {
        public string Version = "GNetPlus Mifare Sim 1.00";
        /// <summary>The four bytes of the factory key, in hex; empty until one is written.</summary>
        public string FactoryKey = "";
        public List<SavedKey> SavedKeys = new List<SavedKey>();
        public List<MifareCard> Cards = new List<MifareCard>();

        [XmlIgnore] public string FilePath;

        public static MifareReaderState Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var state = (MifareReaderState)new XmlSerializer(typeof(MifareReaderState)).Deserialize(stream);
                state.FilePath = path;
                return state;
            }
        }

        public void Save()
        {
            if (FilePath == null) return;
            using (var stream = File.Create(FilePath))
                new XmlSerializer(typeof(MifareReaderState)).Serialize(stream, this);
        }
    }

    public class MifareReaderServer
    {
        private const byte Address = 1, Ack = 0x06, Nak = 0x15;
        private const byte AccessDenied = 0xE0, OutOfRange = 0xEE, NoCard = 0xEF;
        private const int Blocks = 64;

        private readonly TcpListener _listener;
        private readonly MifareReaderState _state;
        private readonly object _lock = new object();
        private MifareCard _selected;
        private int _authenticatedSector = -1;

        public MifareReaderServer(int port, MifareReaderState state)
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

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(bytes, read, count - read);
                if (n == 0) throw new IOException("closed");
                read += n;
            }
            return bytes;
        }

        private static ushort Crc16(IEnumerable<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        private static byte Xor(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (x, b) => (byte)(x ^ b));

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    int first;
                    while ((first = stream.ReadByte()) >= 0)
                    {
                        byte[] reply;
                        if (first == 0xBA)
                        {
                            var length = ReadBytes(stream, 1)[0];
                            var body = ReadBytes(stream, length);
                            lock (_lock) reply = Factory(new[] { (byte)0xBA, length }.Concat(body).ToArray());
                        }
                        else if (first == 0x01)
                        {
                            var header = ReadBytes(stream, 3);
                            var rest = ReadBytes(stream, header[2] + 2);
                            var frame = header.Concat(rest.Take(header[2])).ToArray();
                            var crc = Crc16(frame);
                            if (header[0] != Address || rest[header[2]] != (byte)(crc >> 8) || rest[header[2] + 1] != (byte)crc)
                                continue;
                            byte status;
                            byte[] data;
                            lock (_lock)
                            {
                                data = Answer(header[1], frame.Skip(3).ToArray(), out status);
                                _state.Save();
                            }
                            var packet = new List<byte> { Address, status, (byte)data.Length };
                            packet.AddRange(data);
                            var replyCrc = Crc16(packet);
                            reply = new[] { (byte)0x01 }.Concat(packet).Concat(new[] { (byte)(replyCrc >> 8), (byte)replyCrc }).ToArray();
                        }
                        else continue;
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException)
                {
                    // The line went away.
                }
            }
        }

        private static byte[] Hex(byte[] data, int offset, int count) =>
            Enumerable.Range(0, count).Select(i => Convert.ToByte(Encoding.ASCII.GetString(data, offset + i * 2, 2), 16)).ToArray();

        private byte[] Fail(byte code, out byte status)
        {
            status = Nak;
            return new[] { code };
        }

        /// <summary>Answers a function with its data, the bytes of the hex text MifareEncoder builds.</summary>
        private byte[] Answer(byte function, byte[] data, out byte status)
        {
            status = Ack;
            switch (function)
            {
                case 0x01:
                    return Encoding.ASCII.GetBytes(_state.Version + "\0");
                case 0x20:
                case 0x2F:
                    var present = _state.Cards.FirstOrDefault(c => !c.Halted || function == 0x2F);
                    if (present == null) return Fail(NoCard, out status);
                    return new[] { (byte)((short)present.Type >> 8), (byte)present.Type };
                case 0x21:
                    var first = _state.Cards.Where(c => !c.Halted).OrderBy(c => c.Uid).FirstOrDefault();
                    if (first == null) return Fail(NoCard, out status);
                    return Hex(Encoding.ASCII.GetBytes(first.Uid), 0, 4);
                case 0x22:
                    var uid = BitConverter.ToString(data).Replace("-", "");
                    _selected = _state.Cards.Find(c => !c.Halted && c.Uid == uid);
                    _authenticatedSector = -1;
                    return _selected == null ? Fail(NoCard, out status) : new byte[] { 0x08 };
                case 0x23:
                case 0x2E:
                    var keyType = (MifareDeviceKeyType)data[0];
                    var sector = data[1];
                    var key = function == 0x2E ? BitConverter.ToString(data, 2, 6).Replace("-", "")
                        : _state.SavedKeys.Find(k => k.KeyType == keyType && k.Sector == sector)?.Key;
                    if (_selected == null) return Fail(NoCard, out status);
                    var cardKey = keyType == MifareDeviceKeyType.KeyA ? _selected.Sector(sector).KeyA : _selected.Sector(sector).KeyB;
                    _authenticatedSector = string.Equals(key, cardKey, StringComparison.OrdinalIgnoreCase) ? sector : -1;
                    return _authenticatedSector < 0 ? Fail(AccessDenied, out status) : new byte[0];
                case 0x2B:
                    _state.SavedKeys.RemoveAll(k => k.KeyType == (MifareDeviceKeyType)data[0] && k.Sector == data[1]);
                    _state.SavedKeys.Add(new SavedKey { KeyType = (MifareDeviceKeyType)data[0], Sector = data[1], Key = BitConverter.ToString(data, 2, 6).Replace("-", "") });
                    return new byte[0];
                case 0x24:
                case 0x25:
                case 0x26:
                case 0x27:
                case 0x28:
                    return Block(function, data, out status);
                case 0x2A:
                    if (_selected == null) return Fail(NoCard, out status);
                    _selected.Halted = true;
                    _selected = null;
                    return new byte[0];
                case 0xEF:
                    // The reader restarts: halted cards answer again and nothing stays selected.
                    _state.Cards.ForEach(c => c.Halted = false);
                    _selected = null;
                    _authenticatedSector = -1;
                    return new byte[0];
                default:
                    return Fail(0xE4, out status);
            }
        }

        /// <summary>Block and value-block functions, on the selected card's authenticated sector.</summary>
        private byte[] Block(byte function, byte[] data, out byte status)
        {
            status = Ack;
            var block = data[0];
            if (block >= Blocks) return Fail(OutOfRange, out status);
            // Either key opens every block function of its sector here; a real Mifare Classic card
            // grants reading, writing, incrementing and decrementing to key A or key B only as the
            // sector's access bits allow.
            if (_selected == null || _authenticatedSector != block / 4) return Fail(AccessDenied, out status);
            var content = _selected.Read(block);
            // A value block: the value, its inverse and the value again (low byte first), then
            // the block address, its inverse, the address and its inverse.
            var value = BitConverter.ToInt32(content, 0);
            var isValue = block % 4 != 3 && BitConverter.ToInt32(content, 4) == ~value && BitConverter.ToInt32(content, 8) == value
                          && content[12] == block && content[13] == (byte)~block;
            switch (function)
            {
                case 0x24:
                    // A sector trailer read here hands back key A and key B as stored, whereas a
                    // real Mifare Classic card always gives key A as zeros and shows key B only
                    // where the access bits make it readable.
                    return content;
                case 0x25:
                    _selected.Write(block, data.Skip(1).Take(16).ToArray());
                    return new byte[0];
                case 0x28:
                    value = 0;
                    break;
                case 0x27:
                    if (!isValue) return Fail(NoCard, out status);
                    return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
                default:
                    if (!isValue) return Fail(NoCard, out status);
                    var amount = data[2] << 24 | data[3] << 16 | data[4] << 8 | data[5];
                    value += (MifareOperation)data[1] == MifareOperation.Decrement ? -amount : amount;
                    break;
            }
            var bytes = BitConverter.GetBytes(value);
            _selected.Write(block, bytes.Concat(BitConverter.GetBytes(~value)).Concat(bytes)
                .Concat(new[] { block, (byte)~block, block, (byte)~block }).ToArray());
            return new byte[0];
        }

        /// <summary>The factory key frames: BA 06 15 key XOR writes it, BA 02 16 XOR reads it.</summary>
        private byte[] Factory(byte[] frame)
        {
            var good = Xor(frame) == 0;
            if (frame[2] == 0x15)
            {
                if (good) _state.FactoryKey = BitConverter.ToString(frame, 3, 4).Replace("-", "");
                _state.Save();
                var written = new byte[] { 0xBD, 0x06, 0x15, (byte)(good ? 0 : 1), 0, 0, 0, 0 };
                written[7] = Xor(written.Take(7));
                return written;
            }
            var key = _state.FactoryKey.Length == 8 ? Hex(Encoding.ASCII.GetBytes(_state.FactoryKey), 0, 4) : null;
            var read = (key == null ? new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF } : new byte[] { 0xBD, 0x07, 0x16, 0x00 }.Concat(key)).ToList();
            read.Add(Xor(read));
            return read.ToArray();
        }
    }
}
