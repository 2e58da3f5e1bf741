// Stand-in for an ST-GUARD E2/E3 patrol reader, which can't be had here: a TCP listener on 127.0.0.1
// that a serial port reaches through socat (socat pty,raw,echo=0,link=COM5 tcp:127.0.0.1:<port>).
// It answers the HDLC frames TorleTor's GuardE2 sends, from the state in GuardState, which it keeps
// in its settings file: session, date and time, serial number, address, information, events (read,
// bulk read, search, log counters, reset), the E3 commands (battery, guard id, tag and long-range
// status, sensor type, fingers) and the bootloader. Frames to an address other than 0 or its own
// are not answered. Written from what GuardE2 sends and expects; the result codes of the finger
// commands are TorleTor's HdlcGaudE3Results.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TorleTor;

namespace Guard
{
    /// <summary>
    /// Serves emulated reader traffic over TCP. An accept thread starts one background thread per
    /// client, and Serve gathers bytes between 0x7E flags, unescapes them and drops any frame whose
    /// CRC or declared length (bytes 3 and 4, low first) fails. Inside a single lock shared by all
    /// connections, a session frame gets a session packet back, and any other frame goes to Answer,
    /// whose replies are each sent as one packet with the two addresses swapped; state is saved
    /// after every accepted frame. The fields tie commands together across calls and connections:
    /// _lastRead links a read (0x20) to its acknowledge (0x23), and _eraseSize and _image link an
    /// erase (0xF1) to the blocks that follow (0xF2).
    /// </summary>
    public class GuardServer
    {
        /// <summary>Events handed out by one read (0x20).</summary>
        private const int EventsPerRead = 10;
        /// <summary>Events in one packet of a bulk read (0x22), as GuardE2 counts them.</summary>
        private const int EventsPerPacket = 180;

        private readonly TcpListener _listener;
        private readonly GuardState _state;
        private readonly object _lock = new object();
        private int _lastRead;
        private int _eraseSize = -1;
        private readonly List<byte> _image = new List<byte>();

        public GuardServer(int port, GuardState state)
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

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var frame = new List<byte>();
                int b;
                try
                {
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (frame.Count == 0 && b != 0x7E) continue;
                        frame.Add((byte)b);
                        if (b != 0x7E || frame.Count < 3) continue;
                        var bytes = HdlcPacket.HdlcToBytes(frame, 0, frame.Count);
                        frame.Clear();
                        if (bytes.Length < 7 || !HdlcPacket.GetPacketCrcIsValid(bytes) || bytes.Length - 7 != (bytes[4] << 8 | bytes[3]))
                        {
                            // A closing flag that ends no frame opens the next one.
                            frame.Add(0x7E);
                            continue;
                        }
                        if (bytes[1] != 0 && bytes[1] != _state.Address) continue;
                        var session = (bytes[2] & 0x08) != 0;
                        List<byte[]> answers;
                        lock (_lock)
                        {
                            answers = session ? new List<byte[]> { null } : Answer(bytes.Skip(5).Take(bytes.Length - 7).ToArray());
                            if (session) _state.ConnectToPcCount++;
                            _state.Save();
                        }
                        foreach (var answer in answers)
                        {
                            var reply = answer == null
                                ? new HdlcPacket(new byte[] { 0x00 }, bytes[1], bytes[0], true, false, false, true)
                                : new HdlcPacket(answer, bytes[1], bytes[0]);
                            var raw = reply.GetHdlcBytes();
                            stream.Write(raw, 0, raw.Length);
                        }
                    }
                }
                catch (IOException)
                {
                    // The line went away.
                }
            }
        }

        private static byte[] Ok(bool done) => new[] { done ? (byte)1 : (byte)0 };

        private static byte[] Result(HdlcGaudE3Results result, int id = -1) =>
            id < 0 ? new[] { (byte)result } : new[] { (byte)result, (byte)id };

        private List<byte[]> Answer(byte[] data)
        {
            var s = _state;
            var reply = new List<byte[]>();
            switch (data[0])
            {
                case 0x01:
                    reply.Add(Encoding.GetEncoding(1252).GetBytes(string.Join(";", s.Model, "Ver " + s.Version, "SN " + s.SerialNumber, "Addr " + s.Address,
                        "Guard " + s.GuardId, "Battery " + s.Battery, "Tag " + s.TagStatus, "LongRange " + (s.LongRange ? 1 : 0), "Sensor " + s.SensorType, s.Variant)));
                    break;
                case 0x03:
                    var now = DateTime.Now.AddSeconds(s.ClockOffsetSeconds);
                    reply.Add(new[] { (byte)now.Year, (byte)(now.Year >> 8), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second });
                    break;
                case 0x04:
                    var set = new DateTime(data[2] << 8 | data[1], data[3], data[4], data[5], data[6], data[7]);
                    s.ClockOffsetSeconds = (set - DateTime.Now).TotalSeconds;
                    reply.Add(Ok(true));
                    break;
                case 0x05:
                    reply.Add(Hdlc.Int32ToBytes(s.SerialNumber));
                    break;
                case 0x06:
                    s.SerialNumber = BitConverter.ToInt32(data, 1);
                    reply.Add(Ok(true));
                    break;
                case 0x07:
                    reply.Add(Hdlc.Int16ToBytes((short)s.Address));
                    break;
                case 0x08:
                    s.Address = BitConverter.ToInt32(data, 1);
                    reply.Add(Ok(true));
                    break;
                case 0x09:
                    reply.Add(Log());
                    break;
                case 0x20:
                    _lastRead = Math.Min(EventsPerRead, s.Events.Count - s.ReadIndex);
                    reply.Add(_lastRead <= 0 ? new byte[] { 0x02 } : s.Events.Skip(s.ReadIndex).Take(_lastRead).SelectMany(e => e.ToBytes()).ToArray());
                    break;
                case 0x23:
                    s.ReadIndex += Math.Max(_lastRead, 0);
                    reply.Add(Ok(_lastRead > 0));
                    _lastRead = 0;
                    break;
                case 0x22:
                    int pointer = data[1] | data[2] << 8 | data[3] << 16, count = data[4] | data[5] << 8;
                    for (var packet = 0; packet * EventsPerPacket < Math.Max(count, 1); packet++)
                    {
                        var events = Enumerable.Range(pointer + packet * EventsPerPacket, Math.Min(EventsPerPacket, count - packet * EventsPerPacket))
                            .SelectMany(i => i < s.Events.Count ? s.Events[i].ToBytes() : Enumerable.Repeat((byte)0xFF, 8));
                        reply.Add(new[] { (byte)packet }.Concat(events).ToArray());
                    }
                    break;
                case 0x24:
                    var from = new DateTime(data[2] << 8 | data[1], data[3], data[4], data[5], data[6], data[7]);
                    var found = s.Events.FindIndex(e => e.Time >= from);
                    reply.Add(found < 0 ? new byte[4] : new[] { (byte)1, (byte)found, (byte)(found >> 8), (byte)(found >> 16) });
                    break;
                case 0x60:
                    s.Events.Clear();
                    s.ReadIndex = 0;
                    reply.Add(Ok(true));
                    break;
                case 0x61:
                    s.ConnectToPcCount = s.UnlockCount = 0;
                    reply.Add(Ok(true));
                    break;
                case 0x62:
                    s.Locked = false;
                    s.UnlockCount++;
                    reply.Add(Ok(true));
                    break;
                case 0xF0:
                    s.BootMode = true;
                    reply.Add(Ok(true));
                    break;
                case 0xF1:
                    // The bootloader erases room for the image whose size follows (3 bytes).
                    _eraseSize = s.BootMode ? data[1] | data[2] << 8 | data[3] << 16 : -1;
                    _image.Clear();
                    reply.Add(Ok(s.BootMode));
                    break;
                case 0xF2:
                    // Blocks in order after an erase; the reply names the block taken, or the one
                    // before it when the block is not the next.
                    var next = _image.Count / 1440;
                    if (_eraseSize < 0 || data[1] != (byte)next || _image.Count + data.Length - 2 > _eraseSize)
                    {
                        reply.Add(new[] { (byte)(next - 1) });
                        break;
                    }
                    _image.AddRange(data.Skip(2));
                    if (_image.Count == _eraseSize)
                    {
                        s.Firmware = _image.ToArray();
                        s.BootMode = false;
                        _eraseSize = -1;
                    }
                    reply.Add(new[] { data[1] });
                    break;
                default:
                    reply.Add(AnswerE3(data));
                    break;
            }
            return reply;
        }

        /// <summary>The E3 commands: status bytes and the fingerprint sensor.</summary>
        private byte[] AnswerE3(byte[] data)
        {
            var s = _state;
            var duress = data[0] >= '0';
            switch (data[0])
            {
                case 0x10: return new[] { s.Battery };
                case 17: return new[] { s.TagStatus };
                case 18: s.TagStatus = data[1]; return new[] { data[1] };
                case 19: s.GuardId = data[1]; return new[] { data[1] }.Concat(Hdlc.Int32ToBytes(s.SerialNumber)).ToArray();
                case 20: return new[] { s.GuardId };
                case 21: return new[] { s.SensorType };
                case 22: s.SensorType = data[1]; return Ok(true);
                case 23: return Ok(s.LongRange);
                case 24: s.LongRange = data[1] == 1; return Ok(s.LongRange);
                case (byte)'0':
                    var map = new byte[32];
                    foreach (var finger in s.Fingers.Where(f => f.Duress))
                        map[finger.Id / 8] |= (byte)(1 << finger.Id % 8);
                    return map;
                case 12:
                case (byte)'1':
                {
                    var name = s.TakePresented();
                    if (name == null) return Result(HdlcGaudE3Results.NoFinger, 0);
                    if (s.Fingers.Any(f => f.Name == name)) return Result(HdlcGaudE3Results.FingerExists, 0);
                    var id = Enumerable.Range(1, 255).First(i => s.Fingers.All(f => f.Id != i));
                    s.Fingers.Add(new GuardFinger { Id = id, Name = name, Duress = duress });
                    return Result(HdlcGaudE3Results.Success, id);
                }
                case 14:
                case 11:
                case (byte)'3':
                {
                    var name = s.TakePresented();
                    if (name == null) return Result(HdlcGaudE3Results.NoFinger, 0);
                    var finger = s.Fingers.Find(f => f.Name == name && (data[0] == 14 || f.Duress == duress));
                    if (finger == null) return Result(HdlcGaudE3Results.UnregisteredUser, 0);
                    if (data[0] != 14) s.Fingers.Remove(finger);
                    return Result(finger.Duress && data[0] == 14 ? HdlcGaudE3Results.FingerIsInUnderDuress : HdlcGaudE3Results.Success, finger.Id);
                }
                case 10:
                case (byte)'2':
                    s.Fingers.RemoveAll(f => f.Duress == duress);
                    return Result(HdlcGaudE3Results.Success);
                case 13:
                case (byte)'4':
                    return Result(s.Fingers.RemoveAll(f => f.Id == data[1] && f.Duress == duress) > 0 ? HdlcGaudE3Results.Success : HdlcGaudE3Results.UnregisteredUser);
                default:
                    return Ok(false);
            }
        }

        /// <summary>The 32 bytes of the log: pointers and counters, low byte first.</summary>
        private byte[] Log()
        {
            var s = _state;
            var log = new List<byte>();
            log.AddRange(Hdlc.Int16ToBytes((short)s.ReadIndex));
            log.AddRange(Hdlc.Int16ToBytes((short)s.Events.Count));
            log.AddRange(Hdlc.Int16ToBytes((short)s.ConnectToPcCount));
            log.AddRange(Hdlc.Int16ToBytes((short)(s.Battery <= 20 ? 1 : 0)));
            log.AddRange(Hdlc.Int32ToBytes(s.Events.Count(e => e.Type == 1)));
            log.AddRange(Hdlc.Int32ToBytes(s.Events.Count(e => e.Tag != "000000")));
            log.AddRange(Hdlc.Int16ToBytes((short)s.UnlockCount));
            log.AddRange(new byte[8]);
            log.AddRange(Hdlc.Int16ToBytes(0));
            log.AddRange(new byte[4]);
            return log.ToArray();
        }
    }
}
