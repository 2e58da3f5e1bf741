// The HDLC clock stand-in's fingerprint module, which can't be had here: while the clock has
// switched it to the PC (HDLC command 0x52), the bytes outside HDLC frames go to a simulated module
// of the type its state names, and it answers in that module's own packets, as TorleTor's sensors
// build and read them: Suprema (13-byte packets from 0x40), ZK and SilkId (13-byte packets from
// 0x70) and Fuge (frames from 6C 63 62, answered from 6C 62 63). The result flags are TorleTor's
// ScanState and ScanStateZk numbers. Users keep their templates; a finger put on the sensor is the
// next template in the Presented queue, which scan-enroll, identify and verify take.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using TorleTor;
using TorleTor.Enum;

namespace HdlcClock
{
    public class FingerTemplate
    {
        public int Index;
        public byte[] Data;
    }

    public class FingerUser
    {
        public uint Id;
        public List<FingerTemplate> Templates = new List<FingerTemplate>();
    }

    public class FingerParameter
    {
        public int Id;
        public int Value;
    }

    /// <summary>What the module holds: its type (Suprema, Zk, SilkId or Fuge), parameters, users and the fingers presented.</summary>
    public class FingerModuleState
    {
        public string Type = "Suprema";
        public int Capacity = 1000;
        public List<FingerParameter> Parameters = new List<FingerParameter>();
        public List<FingerUser> Users = new List<FingerUser>();
        public List<byte[]> Presented = new List<byte[]>();
        /// <summary>The baud rate was written; the module restarts at it on the next reset.</summary>
        [XmlIgnore]
        public bool BaudRateWritten;

        public int Parameter(int id, int otherwise = 0)
        {
            return Parameters.Find(p => p.Id == id)?.Value ?? otherwise;
        }

        public void SetParameter(int id, int value)
        {
            Parameters.RemoveAll(p => p.Id == id);
            Parameters.Add(new FingerParameter { Id = id, Value = value });
        }

        public FingerUser FindUser(uint id)
        {
            return Users.Find(u => u.Id == id);
        }

        public int TemplateCount => Users.Sum(u => u.Templates.Count);

        /// <summary>Takes the next finger put on the sensor; null when there is none.</summary>
        public byte[] TakePresented()
        {
            if (Presented.Count == 0) return null;
            var finger = Presented[0];
            Presented.RemoveAt(0);
            return finger;
        }

        public FingerUser Owner(byte[] finger)
        {
            // A finger is recognized here only when its bytes equal a stored template exactly,
            // unlike a real fingerprint module, which compares fingerprints by similarity. So
            // identify (0x11, 0x21) and verify (0x08, 0x18) succeed only for a presented template
            // that is byte for byte one that was enrolled.
            return Users.Find(u => u.Templates.Any(t => t.Data.SequenceEqual(finger)));
        }

        public void AddTemplate(uint id, byte[] data)
        {
            var user = FindUser(id);
            if (user == null)
                Users.Add(user = new FingerUser { Id = id });
            // No check against Capacity is made here, so a template is always stored, unlike a
            // real module, whose memory is finite and which reports it full. Capacity only feeds
            // the free-space parameter (116).
            user.Templates.Add(new FingerTemplate { Index = user.Templates.Count == 0 ? 0 : user.Templates.Max(t => t.Index) + 1, Data = data });
        }
    }

    public abstract class FingerModule
    {
        protected const int BaudRateParameter = 113;
        protected FingerModuleState State;

        public static FingerModule For(FingerModuleState state)
        {
            switch (state.Type)
            {
                case "Zk":
                    return new ZkModule { State = state };
                case "SilkId":
                    return new SilkIdModule { State = state };
                case "Fuge":
                    return new FugeModule { State = state };
                default:
                    return new SupremaModule { State = state };
            }
        }

        /// <summary>Handles the packet that starts with first; other bytes between packets are dropped.</summary>
        public abstract void Serve(Stream stream, byte first);

        protected static byte[] Read(Stream stream, int count)
        {
            var data = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(data, read, count - read);
                if (n <= 0) throw new IOException("the client went away");
                read += n;
            }
            return data;
        }

        protected static uint UInt(byte[] data, int index)
        {
            return BitConverter.ToUInt32(data, index);
        }

        /// <summary>A 13-byte packet: start, command, param and size low byte first, flag, sum of the first 11, 0A.</summary>
        protected static byte[] Packet(byte start, byte command, uint param, uint size, byte flag)
        {
            var packet = new byte[13];
            packet[0] = start;
            packet[1] = command;
            BitConverter.GetBytes(param).CopyTo(packet, 2);
            BitConverter.GetBytes(size).CopyTo(packet, 6);
            packet[10] = flag;
            packet[11] = (byte)packet.Take(11).Sum(b => b);
            packet[12] = 0x0A;
            return packet;
        }

        protected static byte[] WithSum(byte[] body)
        {
            return body.Concat(BitConverter.GetBytes((uint)body.Sum(b => b))).ToArray();
        }

        protected static void Write(Stream stream, params byte[][] parts)
        {
            var bytes = parts.SelectMany(p => p).ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>A parameter write; the baud rate takes effect at the next reset.</summary>
        protected void WriteParameter(int id, int value)
        {
            if (id == BaudRateParameter)
                State.BaudRateWritten = true;
            State.SetParameter(id, value);
        }

        /// <summary>Whether a reset is answered: after the baud rate is written the module restarts at it and its answer is lost.</summary>
        protected bool AnswersReset()
        {
            var answers = !State.BaudRateWritten;
            State.BaudRateWritten = false;
            return answers;
        }

        /// <summary>The 28-byte user record of the ZK and SilkId modules: id, template count and the finger bits.</summary>
        protected static byte[] UserRecord(FingerUser user)
        {
            var record = new byte[28];
            BitConverter.GetBytes((ushort)user.Id).CopyTo(record, 0);
            record[3] = (byte)user.Templates.Count;
            var bits = user.Templates.Aggregate(0, (mask, t) => mask | (1 << t.Index));
            BitConverter.GetBytes((ushort)bits).CopyTo(record, 4);
            return record;
        }
    }

    /// <summary>The 13-byte packet modules: Suprema, ZK and SilkId.</summary>
    public abstract class PacketModule : FingerModule
    {
        protected abstract byte Start { get; }

        public override void Serve(Stream stream, byte first)
        {
            if (first != Start) return;
            var packet = new byte[] { first }.Concat(Read(stream, 12)).ToArray();
            Answer(stream, packet[1], UInt(packet, 2), UInt(packet, 6), packet[10]);
        }

        protected abstract void Answer(Stream stream, byte command, uint param, uint size, byte flag);

        protected void Reply(Stream stream, byte command, uint param, uint size, byte flag)
        {
            Write(stream, Packet(Start, command, param, size, flag));
        }

        protected void ReadAck(Stream stream)
        {
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != Start)
            {
            }
            Read(stream, 12);
        }
    }

    public class SupremaModule : PacketModule
    {
        protected override byte Start => 0x40;

        private static byte Flag(ScanState state)
        {
            return (byte)state;
        }

        private int Parameter(int id)
        {
            switch (id)
            {
                case 115:
                    return State.TemplateCount;
                case 116:
                    return State.Capacity - State.TemplateCount;
                case 110:
                    // C, 1, 2, A: an SFM3020 module, version 2.1.
                    return State.Parameter(id, 'C' | '1' << 8 | '2' << 16 | 'A' << 24);
                case 101:
                    return State.Parameter(id, (int)SensorEnrollMode.OneTime);
                case BaudRateParameter:
                    return State.Parameter(id, '4');
                default:
                    return State.Parameter(id);
            }
        }

        protected override void Answer(Stream stream, byte command, uint param, uint size, byte flag)
        {
            var user = State.FindUser(param);
            switch (command)
            {
                case 0x01:
                    WriteParameter(flag, (int)size);
                    Reply(stream, command, 0, size, Flag(ScanState.Success));
                    break;
                case 0x02:
                case 0x04:
                    Reply(stream, command, 0x30, 0, Flag(ScanState.Success));
                    break;
                case 0x03:
                    Reply(stream, command, 0, (uint)Parameter(flag), Flag(ScanState.Success));
                    break;
                case 0xD0:
                    if (AnswersReset())
                        Reply(stream, command, 0, 0, Flag(ScanState.Scan_Success));
                    break;
                case 0x05:
                    var scanned = State.TakePresented();
                    // An empty Presented queue gives Time_Out at once, unlike a real module, which
                    // waits for a finger on the sensor until its own timeout runs out.
                    if (scanned == null)
                        Reply(stream, command, param, 0, Flag(ScanState.Time_Out));
                    else if (flag == 0x71 && user != null)
                        Reply(stream, command, param, 0, Flag(ScanState.Exist_ID));
                    else
                    {
                        State.AddTemplate(param, scanned);
                        Reply(stream, command, param, 100, Flag(ScanState.Success));
                    }
                    break;
                case 0x07:
                    var template = Read(stream, (int)size + 1).Take((int)size).ToArray();
                    if (flag == 0x71 && user != null)
                        Reply(stream, command, param, 0, Flag(ScanState.Exist_ID));
                    else
                    {
                        State.AddTemplate(param, template);
                        Reply(stream, command, param, 0, Flag(ScanState.Success));
                    }
                    break;
                case 0x11:
                    var finger = State.TakePresented();
                    var owner = finger == null ? null : State.Owner(finger);
                    Reply(stream, command, owner?.Id ?? 0, 0, Flag(finger == null ? ScanState.Time_Out : owner == null ? ScanState.Not_Found : ScanState.Success));
                    break;
                case 0x08:
                    var presented = State.TakePresented();
                    // Verification uses the same exact byte comparison as Owner, not a real
                    // module's similarity match. A presented template that differs in any byte
                    // from the user's templates gives Not_Matched.
                    Reply(stream, command, param, 0, Flag(presented == null ? ScanState.Time_Out : user == null ? ScanState.Not_Found
                        : user.Templates.Any(t => t.Data.SequenceEqual(presented)) ? ScanState.Success : ScanState.Not_Matched));
                    break;
                case 0x16:
                    // Flag 70 deletes one template, the one whose index is in size; otherwise the user.
                    var deleted = user != null && (flag == 0x70 ? user.Templates.RemoveAll(t => t.Index == size) > 0 : State.Users.Remove(user));
                    Reply(stream, command, param, 0, Flag(deleted ? ScanState.Success : ScanState.Not_Found));
                    break;
                case 0x17:
                    State.Users.Clear();
                    Reply(stream, command, 0, 0, Flag(ScanState.Success));
                    break;
                case 0x19:
                    Reply(stream, command, param, (uint)(user?.Templates.Count ?? 0), Flag(user == null ? ScanState.Not_Found : ScanState.Exist_ID));
                    break;
                case 0x86:
                    var list = State.Users.SelectMany(u => BitConverter.GetBytes(u.Id).Concat(new byte[4])).ToArray();
                    Reply(stream, command, 0, (uint)list.Length, Flag(ScanState.Success));
                    var packetSize = Math.Max(8, (int)size);
                    SendExtended(stream, command, Enumerable.Range(0, (list.Length + packetSize - 1) / packetSize)
                        .Select(i => list.Skip(i * packetSize).Take(packetSize).ToArray()).ToList());
                    break;
                case 0x89:
                    if (user == null)
                    {
                        Reply(stream, command, param, 0, Flag(ScanState.Not_Found));
                        break;
                    }
                    // Flag 1 asks for the one template whose index is in the size's high half.
                    var templates = flag == 1 ? user.Templates.Where(t => t.Index == size >> 16).ToList() : user.Templates;
                    Reply(stream, command, param, (uint)(templates.Count << 16 | Sensor.TemplateSize), Flag(ScanState.Success));
                    SendExtended(stream, command, templates.Select(t => t.Data).ToList());
                    break;
                default:
                    Reply(stream, command, param, 0, Flag(ScanState.Unsupported));
                    break;
            }
        }

        /// <summary>Each data packet: its header (packet count, index, body size), the body and its sum; then the host's acknowledgement.</summary>
        private void SendExtended(Stream stream, byte command, List<byte[]> packets)
        {
            for (var i = 0; i < packets.Count; i++)
            {
                Write(stream, Packet(Start, command, (uint)(packets.Count | i << 16), (uint)packets[i].Length, Flag(ScanState.Success)), WithSum(packets[i]));
                ReadAck(stream);
            }
        }
    }

    public class ZkModule : PacketModule
    {
        private const int EnrollModeParameter = 101;

        protected override byte Start => 0x70;

        protected static byte Flag(ScanStateZk state)
        {
            return (byte)state;
        }

        protected virtual int Parameter(int id)
        {
            switch (id)
            {
                case 115:
                    return State.TemplateCount;
                case 116:
                    return State.Capacity - State.TemplateCount;
                case 122:
                    return State.Users.Count;
                case 110:
                    return State.Parameter(id, 'C' | '1' << 8 | '2' << 16 | 'A' << 24);
                case EnrollModeParameter:
                    return State.Parameter(id, (int)SensorEnrollModeZk.ThreeTimes_I);
                case BaudRateParameter:
                    return State.Parameter(id, (int)ParameterValue_BAUDRATE_ID.VALUE_ID_BAUDRATE_57600);
                default:
                    return State.Parameter(id);
            }
        }

        protected override void Answer(Stream stream, byte command, uint param, uint size, byte flag)
        {
            var id = param & 0xFFFF;
            var user = State.FindUser(id);
            switch (command)
            {
                case 0x11:
                    WriteParameter(flag, (int)size);
                    Reply(stream, command, 0, 0, Flag(ScanStateZk.Success));
                    break;
                case 0x13:
                    Reply(stream, command, 0, (uint)Parameter(flag), Flag(ScanStateZk.Success));
                    break;
                case 0x15:
                    var scanned = State.TakePresented();
                    if (scanned == null)
                    {
                        Reply(stream, command, id, 0, Flag(ScanStateZk.Time_Out));
                        break;
                    }
                    if (Parameter(EnrollModeParameter) == (int)SensorEnrollModeZk.ThreeTimes_I)
                    {
                        // The finger is put on the sensor three times, lifted for a second between them.
                        for (var scan = 0; scan < 2; scan++)
                        {
                            Reply(stream, command, id, 0, Flag(ScanStateZk.Scan_Success));
                            Thread.Sleep(1000);
                        }
                    }
                    State.AddTemplate(id, scanned);
                    Reply(stream, command, id, 0, Flag(ScanStateZk.Success));
                    break;
                case 0x17:
                    var template = Read(stream, (int)size + 1).Take((int)size).ToArray();
                    State.AddTemplate(id, template);
                    Reply(stream, command, id, 0, Flag(ScanStateZk.Success));
                    break;
                case 0x19:
                    Reply(stream, command, id, (uint)(user?.Templates.Count ?? 0), Flag(user == null ? ScanStateZk.Not_Found : ScanStateZk.Exist_ID));
                    break;
                case 0x24:
                    // The template whose index is in the flag, then its bytes closed by 10.
                    var stored = user?.Templates.Find(t => t.Index == flag);
                    Reply(stream, command, id, (uint)(stored?.Data.Length ?? 0), Flag(stored == null ? ScanStateZk.Not_Found : ScanStateZk.Success));
                    if (stored != null)
                        Write(stream, stored.Data, new byte[] { 10 });
                    break;
                case 0x86:
                    var list = State.Users.SelectMany(u => BitConverter.GetBytes(u.Id).Concat(new[] { (byte)u.Templates.Count, (byte)0, (byte)0, (byte)0 })).ToArray();
                    SendExtended(stream, command, list);
                    break;
                case 0x89:
                    var wanted = user?.Templates.Find(t => t.Index == size >> 16);
                    if (wanted == null)
                        Reply(stream, command, param, 0, Flag(ScanStateZk.Not_Found));
                    else
                        SendExtended(stream, command, wanted.Data);
                    break;
                default:
                    AnswerCommon(stream, command, id, user);
                    break;
            }
        }

        /// <summary>The reply with the total size, then the data header, data and sum together, then the acknowledgement.</summary>
        private void SendExtended(Stream stream, byte command, byte[] data)
        {
            Reply(stream, command, 0, (uint)data.Length, Flag(ScanStateZk.Success));
            if (data.Length == 0) return;
            Write(stream, Packet(Start, command, 1, (uint)data.Length, Flag(ScanStateZk.Success)), WithSum(data));
            ReadAck(stream);
        }

        /// <summary>What the ZK and SilkId modules answer alike.</summary>
        protected void AnswerCommon(Stream stream, byte command, uint id, FingerUser user)
        {
            switch (command)
            {
                case 0x12:
                case 0x14:
                case 0xFA:
                case 0xFB:
                    Reply(stream, command, 0, 0, Flag(ScanStateZk.Success));
                    break;
                case 0xD0:
                    if (AnswersReset())
                        Reply(stream, command, 0, 0, Flag(ScanStateZk.Scan_Success));
                    break;
                case 0x21:
                    var finger = State.TakePresented();
                    var owner = finger == null ? null : State.Owner(finger);
                    Reply(stream, command, owner?.Id ?? 0, 0, Flag(finger == null ? ScanStateZk.Time_Out : owner == null ? ScanStateZk.Not_Found : ScanStateZk.Success));
                    break;
                case 0x18:
                    var presented = State.TakePresented();
                    Reply(stream, command, id, 0, Flag(presented == null ? ScanStateZk.Time_Out : user == null ? ScanStateZk.Not_Found
                        : user.Templates.Any(t => t.Data.SequenceEqual(presented)) ? ScanStateZk.Success : ScanStateZk.Not_Matched));
                    break;
                case 0xF3:
                    Reply(stream, command, id, 0, Flag(user != null && State.Users.Remove(user) ? ScanStateZk.Success : ScanStateZk.Not_Found));
                    break;
                case 0x27:
                case 0xF5:
                    State.Users.Clear();
                    Reply(stream, command, 0, 0, Flag(ScanStateZk.Success));
                    break;
                case 0xF2:
                    if (user == null)
                        Reply(stream, command, id, 0, Flag(ScanStateZk.Not_Found));
                    else
                        Write(stream, Packet(Start, command, id, 28, Flag(ScanStateZk.Success)), UserRecord(user));
                    break;
                default:
                    Reply(stream, command, id, 0, Flag(ScanStateZk.Unsupported));
                    break;
            }
        }
    }

    public class SilkIdModule : ZkModule
    {
        protected override int Parameter(int id)
        {
            // The firmware version V100, its characters from the high byte down.
            return id == (int)ParameterNo.PARA_FP_VERSION ? State.Parameter(id, '0' | '0' << 8 | '1' << 16 | 'V' << 24) : base.Parameter(id);
        }

        protected override void Answer(Stream stream, byte command, uint param, uint size, byte flag)
        {
            var id = param & 0xFFFF;
            var user = State.FindUser(id);
            switch (command)
            {
                case 0x11:
                    // The parameter in the low half of param, its value in the high half.
                    WriteParameter((int)id, (int)(param >> 16));
                    Reply(stream, command, 0, 0, Flag(ScanStateZk.Success));
                    break;
                case 0x13:
                    Reply(stream, command, (uint)Parameter(flag), 0, Flag(ScanStateZk.Success));
                    break;
                case 0x15:
                    var scanned = State.TakePresented();
                    if (scanned == null)
                    {
                        Reply(stream, command, id, 0, Flag(ScanStateZk.Time_Out));
                        break;
                    }
                    Reply(stream, command, id, 0, Flag(ScanStateZk.Scan_Success));
                    Thread.Sleep(100);
                    State.AddTemplate(id, scanned);
                    Reply(stream, command, id, 0, Flag(ScanStateZk.Success));
                    break;
                case 0x17:
                    // The template and its 4-byte sum come right after the packet.
                    var template = Read(stream, (int)size);
                    State.AddTemplate(id, template.Take(template.Length - 4).ToArray());
                    Reply(stream, command, id, 0, Flag(ScanStateZk.Success));
                    break;
                case 0xA0:
                    SendExtended(stream, command, State.Users.SelectMany(UserRecord).ToArray());
                    break;
                case 0x89:
                    var wanted = user?.Templates.Find(t => t.Index == param >> 16);
                    if (wanted == null)
                        Reply(stream, command, id, 0, Flag(ScanStateZk.Not_Found));
                    else
                        SendExtended(stream, command, wanted.Data);
                    break;
                default:
                    AnswerCommon(stream, command, id, user);
                    break;
            }
        }

        /// <summary>The reply with the total size in param, then one data packet (count in param, length in size), its body and sum, and the acknowledgement.</summary>
        private void SendExtended(Stream stream, byte command, byte[] data)
        {
            Reply(stream, command, (uint)data.Length, 0, Flag(ScanStateZk.Success));
            if (data.Length == 0) return;
            Write(stream, Packet(Start, command, 1, (uint)data.Length + 4, Flag(ScanStateZk.Success)), WithSum(data));
            ReadAck(stream);
        }
    }

    /// <summary>
    /// The Fuge module: a command is 6C 63 62, the command byte, the user's one-byte number, 00 and
    /// an additive check; an answer is 6C 62 63, the command, 00 for success (01 when the user is
    /// not there), two spare bytes and the check.
    /// </summary>
    public class FugeModule : FingerModule
    {
        private const int ChunkSize = 512;

        public override void Serve(Stream stream, byte first)
        {
            if (first != 0x6C || !Read(stream, 2).SequenceEqual(new byte[] { 0x63, 0x62 })) return;
            var command = Read(stream, 4);
            var id = (uint)command[1];
            var user = State.FindUser(id);
            switch (command[0])
            {
                case 0x54:
                    State.Users.Clear();
                    Answer(stream, command[0], true);
                    break;
                case 0x73:
                    Answer(stream, command[0], user != null && State.Users.Remove(user));
                    break;
                case 0x78:
                    // The template follows in frames of at most 512 bytes: its length (2 bytes), 00 and the template.
                    var data = new List<byte>();
                    var total = -1;
                    do
                    {
                        Read(stream, 3);
                        var head = total < 0 ? Read(stream, 2) : new byte[0];
                        if (total < 0)
                            total = BitConverter.ToUInt16(head, 0) + 3;
                        var chunk = head.Concat(Read(stream, Math.Min(ChunkSize, total - data.Count) - head.Length)).ToArray();
                        Read(stream, 1);
                        data.AddRange(chunk);
                    } while (data.Count < total);
                    State.Users.Remove(user);
                    State.AddTemplate(id, data.Skip(3).ToArray());
                    Answer(stream, command[0], true);
                    break;
                case 0x77:
                    var template = user?.Templates.FirstOrDefault()?.Data;
                    Answer(stream, command[0], template != null);
                    if (template == null) break;
                    var frame = new byte[] { 0x6C, 0x62, 0x63 }.Concat(BitConverter.GetBytes((short)template.Length)).Concat(template).Concat(new byte[1]).ToArray();
                    frame[frame.Length - 1] = FugeProtocol.CalcCrc(frame);
                    Write(stream, frame);
                    break;
                default:
                    Answer(stream, command[0], false);
                    break;
            }
        }

        private static void Answer(Stream stream, byte command, bool done)
        {
            var answer = new byte[] { 0x6C, 0x62, 0x63, command, (byte)(done ? 0x00 : 0x01), 0, 0, 0 };
            answer[7] = FugeProtocol.CalcCrc(answer);
            Write(stream, answer);
        }
    }
}
