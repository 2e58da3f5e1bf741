// Stand-in for an HDLC time-attendance clock (ST_Elite, ST_Shine and the like), which can't be had
// here: a TCP listener on 127.0.0.1 that opens the HDLC session and answers each command that
// TorleTor's Clock sends, from the state in HdlcClockState, which it keeps in its settings file.
// Written from what the library sends and expects: the frames are TorleTor's HdlcPacket, and the
// parameter and result numbers are TorleTor's HdlcParameters and HdlcResults.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TorleTor;

namespace HdlcClock
{
    public partial class HdlcClockServer
    {
        private const byte ClockAddress = 2;
        private const byte PcAddress = 1;
        private const int RecordsPerPacket = 50;

        private readonly TcpListener _listener;
        private readonly HdlcClockState _state;
        private readonly object _lock = new object();
        private byte _lastCommand;
        private int _lastBatch;
        private bool _stzLoggedIn;
        private readonly List<byte> _firmware = new List<byte>();
        private HdlcTemplate _templateFirstHalf;
        private long _templateUser;
        private StringBuilder _validCards;
        private bool _fingerToPc;
        private bool _pcCheckPushed;
        private int _menuDay;
        private int _menuMeal;
        private int _menuStep;

        public HdlcClockServer(int port, HdlcClockState state)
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
                        if (frame.Count == 0 && b != 0x7E)
                        {
                            if (_validCards == null && _fingerToPc)
                            {
                                // While the fingerprint module is switched to the PC, its packets come outside frames.
                                lock (_lock)
                                {
                                    FingerModule.For(_state.FingerModule).Serve(stream, (byte)b);
                                    _state.Save();
                                }
                                continue;
                            }
                            var raw = ValidCardsText((byte)b);
                            if (raw != null)
                                stream.Write(raw, 0, raw.Length);
                            continue;
                        }
                        frame.Add((byte)b);
                        if (b != 0x7E || frame.Count < 3) continue;
                        HdlcPacket packet;
                        var ok = HdlcPacket.TryParse(frame.ToArray(), 0, frame.Count, out packet);
                        // A closing flag that ends no frame opens the next one.
                        frame.Clear();
                        if (!ok)
                        {
                            frame.Add(0x7E);
                            continue;
                        }
                        List<byte[]> answers;
                        lock (_lock)
                        {
                            try
                            {
                                answers = packet.Session ? new List<byte[]> { null } : Answer(packet.GetData());
                            }
                            catch (Exception e) when (!(e is IOException))
                            {
                                // A malformed command, such as one too short for its code, gets an error.
                                answers = new List<byte[]> { Result(HdlcResults.Error) };
                            }
                        }
                        foreach (var answer in answers)
                        {
                            var reply = answer == null
                                ? new HdlcPacket(new byte[] { 0x00 }, ClockAddress, PcAddress, true, false, false, true)
                                : new HdlcPacket(answer, ClockAddress, PcAddress);
                            var bytes = reply.GetHdlcBytes();
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// After ALST the valid cards come as plain text outside frames: chunks of cards, each
        /// ended by CR and LF, closed by a 2-digit check and ';' (answered N in a frame), until SUB (1A) ends
        /// the list. A card may run on from one chunk into the next; the EEEE... card marks the
        /// end of the list.
        /// </summary>
        private byte[] ValidCardsText(byte b)
        {
            if (_validCards == null)
                return null;
            lock (_lock)
            {
                if (b == 0x1A)
                {
                    _state.ValidCards = _validCards.ToString()
                        .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(card => card.Trim('E').Length > 0).ToList();
                    _validCards = null;
                    _state.Save();
                    return null;
                }
                _validCards.Append((char)b);
                if (b != ';')
                    return null;
                _validCards.Length -= 3;
                return new HdlcPacket(new[] { (byte)'N' }, ClockAddress, PcAddress).GetHdlcBytes();
            }
        }

        private static byte[] Result(HdlcResults result)
        {
            return new[] { (byte)result };
        }

        /// <summary>
        /// The packets that answer one command; most commands have one.
        /// </summary>
        private List<byte[]> Answer(byte[] command)
        {
            if (_state.Kind == "AccessControl")
                return new List<byte[]> { AnswerAccessControl(command) };
            if (_state.Kind == "Pos")
                return new List<byte[]> { AnswerPos(command) };
            var code = command[0];
            var answer = new List<byte[]>();
            if (Encoding.ASCII.GetString(command) == "ALST")
            {
                _validCards = new StringBuilder();
                answer.Add(Encoding.ASCII.GetBytes("OK"));
                return answer;
            }
            var menu = RestaurantMenu(Encoding.GetEncoding(1252).GetString(command));
            if (menu != null)
            {
                answer.Add(Encoding.ASCII.GetBytes(menu));
                _state.Save();
                return answer;
            }
            switch (code)
            {
                case 0x01:
                    answer.Add(Encoding.GetEncoding(1252).GetBytes(_state.Model + ";Ver " + _state.FirmwareVersion + ";Rec " + _state.Records.Count));
                    break;
                case 0x02:
                    answer.Add(new[] { (byte)(_state.ReadPointer >= _state.Records.Count ? 0x00 : 0x01), _lastCommand });
                    break;
                case 0x03:
                    var now = _state.Now;
                    answer.Add(new[] { (byte)(now.Year & 0xFF), (byte)(now.Year >> 8), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second });
                    break;
                case 0x04:
                    _state.SetTime(new DateTime(command[2] | (command[3] << 8), command[4], command[5], command[6], command[7], command[8]));
                    answer.Add(Result(HdlcResults.Success));
                    break;
                case 0x09:
                    answer.Add(Stz(command));
                    break;
                case 0x20:
                case 0x21:
                    answer.Add(NextRecords(code == 0x21));
                    break;
                case 0x22:
                    answer.AddRange(Dump(command));
                    break;
                case 0x50:
                    answer.Add(WriteParameter(command));
                    break;
                case 0x51:
                    answer.Add(ReadParameter(command));
                    break;
                case (byte)HdlcCommandTypes.GetUserList:
                    answer.AddRange(UserList());
                    break;
                case 0x38:
                    // An Elite clock's user map below its newer firmware: a 3-byte count, then each user's 5-byte id, low byte first.
                    answer.Add(BitConverter.GetBytes(_state.Users.Count).Take(3).Concat(_state.Users.SelectMany(u => BitConverter.GetBytes(u.Id).Take(5))).ToArray());
                    break;
                case (byte)HdlcCommandTypes.GetEmployee:
                    var user = _state.FindUser(Hdlc.BytesToInt64(command, 1, 5));
                    answer.Add(user == null ? Result(HdlcResults.NoData) : user.ToReply());
                    break;
                case (byte)HdlcCommandTypes.AddUpdateEmployee:
                    _state.Users.RemoveAll(u => u.Id == Hdlc.BytesToInt64(command, 1, 5));
                    _state.Users.Add(HdlcUser.FromCommand(command));
                    answer.Add(Result(HdlcResults.Success));
                    break;
                case (byte)HdlcCommandTypes.DeleteEmployee:
                    var removed = _state.Users.RemoveAll(u => u.Id == Hdlc.BytesToInt64(command, 1, 5));
                    answer.Add(Result(removed > 0 ? HdlcResults.Success : HdlcResults.NoData));
                    break;
                case (byte)HdlcCommands.FingerImage2:
                    answer.Add(AddTemplate(command));
                    break;
                case (byte)HdlcCommands.GetFingerTemplate:
                    answer.AddRange(GetTemplate(command));
                    break;
                case (byte)HdlcCommands.DeleteFinger:
                case (byte)HdlcCommands.DeleteAllFinger:
                    var owner = _state.FindUser(Hdlc.BytesToInt64(command, 1, 5));
                    var deleted = owner?.Templates.RemoveAll(t => code == (byte)HdlcCommands.DeleteAllFinger || t.FingerprintId == command[6]) ?? 0;
                    answer.Add(Result(deleted > 0 ? HdlcResults.Success : HdlcResults.NoData));
                    break;
                case 0xF0:
                    answer.Add(Program(command));
                    break;
                case (byte)'1':
                    // A GPS collector's configuration: its Mifare reader's address.
                    answer.Add(new[] { _state.GpsMifareAddress });
                    break;
                case 0x52:
                    // 52 01 switches the fingerprint module to the PC, 52 00 back to the clock.
                    _fingerToPc = command.Length > 1 && command[1] == 0x01;
                    answer.Add(Result(HdlcResults.Ok));
                    break;
                case 0x3B when command.Length == 2 && command[1] == 0xEE:
                    // A keep-alive in PC check mode gets no reply; the first punch waiting is handed out once.
                    if (_state.PcCheckPunches.Count > 0 && !_pcCheckPushed)
                        answer.Add(_state.PcCheckPunches[0].ToBytes());
                    _pcCheckPushed = answer.Count > 0;
                    break;
                case 0x3B:
                case 0x3C:
                    if (_state.PcCheckPunches.Count == 0)
                    {
                        answer.Add(Result(HdlcResults.NoData));
                        break;
                    }
                    _state.PcCheckAnswers.Add(_state.PcCheckPunches[0].Id + (code == 0x3C ? " id " + BitConverter.ToUInt32(command, 1)
                        : " " + command[1] + " " + Encoding.GetEncoding(1252).GetString(command, 2, command.Length - 3)));
                    _state.PcCheckPunches.RemoveAt(0);
                    _pcCheckPushed = false;
                    answer.Add(Result(HdlcResults.Success));
                    break;
                default:
                    answer.Add(Result(HdlcResults.Error));
                    break;
            }
            _lastCommand = code;
            _state.Save();
            return answer;
        }

        /// <summary>
        /// 09 asks whether the session is logged in (01 09 when it is); 09 01 and the password,
        /// four bytes low first, logs in (00 01 when right, 00 00 when wrong); 09 00 logs out.
        /// </summary>
        private byte[] Stz(byte[] command)
        {
            if (command.Length == 1)
                return _stzLoggedIn ? new byte[] { 0x01, 0x09 } : new byte[] { 0x00, 0x09 };
            if (command[1] == 0x00)
            {
                _stzLoggedIn = false;
                return new byte[] { 0x00, 0x00 };
            }
            _stzLoggedIn = BitConverter.ToUInt32(command, 2) == _state.StzPassword;
            return new byte[] { 0x00, (byte)(_stzLoggedIn ? 0x01 : 0x00) };
        }

        /// <summary>A GPS collector (a model with GPS in its name) hands out 23-byte records, the other clocks 14-byte ones.</summary>
        private byte[] RecordBytes(HdlcRecord record)
        {
            return _state.Model.ToUpper().Contains("GPS") ? record.ToGpsBytes() : record.ToBytes();
        }

        /// <summary>
        /// A restaurant clock's day menu, as text: RSTW (OK) opens it, RF: names the company, RD:
        /// the day, and each R{meal}; line a field of that meal, answered S{n} OK for its n-th
        /// field. Null for any other command.
        /// </summary>
        private string RestaurantMenu(string text)
        {
            if (text == "RSTW")
                return "OK";
            if (text.StartsWith("RF:"))
            {
                _state.RestaurantCompany = text.Substring(3);
                return "OK";
            }
            if (text.StartsWith("RD:"))
            {
                _menuDay = int.Parse(text.Substring(3));
                _menuMeal = 0;
                _state.RestaurantMenu.RemoveAll(line => line.Day == _menuDay);
                return "OK";
            }
            if (text.Length < 3 || text[0] != 'R' || text[2] != ';' || !char.IsDigit(text[1]))
                return null;
            var meal = text[1] - '0';
            _menuStep = meal == _menuMeal ? _menuStep + 1 : 1;
            _menuMeal = meal;
            _state.RestaurantMenu.Add(new RestaurantMenuLine { Day = _menuDay, Meal = meal, Step = _menuStep, Text = text.Substring(3) });
            return "S" + _menuStep + " OK";
        }

        /// <summary>
        /// 20 hands out the records from the read pointer on; 21 first moves the pointer past those
        /// handed out last. With none left the answer is NoData.
        /// </summary>
        private byte[] NextRecords(bool moveOn)
        {
            if (moveOn)
                _state.ReadPointer = Math.Min(_state.Records.Count, _state.ReadPointer + _lastBatch);
            var batch = _state.Records.Skip(_state.ReadPointer).Take(RecordsPerPacket).ToList();
            _lastBatch = batch.Count;
            return batch.Count == 0 ? Result(HdlcResults.NoData) : batch.SelectMany(RecordBytes).ToArray();
        }

        /// <summary>
        /// 22, a 3-byte start and a 3-byte count: the records asked for, in packets, and an empty
        /// packet when fewer are held.
        /// </summary>
        private IEnumerable<byte[]> Dump(byte[] command)
        {
            var start = command[1] | (command[2] << 8) | (command[3] << 16);
            var count = command[4] | (command[5] << 8) | (command[6] << 16);
            var records = _state.Records.Skip(start).Take(count).ToList();
            for (var i = 0; i < records.Count; i += RecordsPerPacket)
                yield return records.Skip(i).Take(RecordsPerPacket).SelectMany(RecordBytes).ToArray();
            if (records.Count < count)
                yield return new byte[0];
        }

        /// <summary>
        /// 50, the parameter and its value (after an index byte for indexed parameters): the read
        /// pointer moves the pointer; any other parameter is kept as sent.
        /// </summary>
        private byte[] WriteParameter(byte[] command)
        {
            var value = command.Skip(2).ToArray();
            if (command[1] == (byte)HdlcParameters.ReadPointer)
                _state.ReadPointer = value[0] | (value[1] << 8) | (value[2] << 16);
            else if (command[1] == (byte)HdlcParameters.SerialNumber)
                _state.SerialNumber = BitConverter.ToUInt32(value.Concat(new byte[4]).ToArray(), 0);
            else
                _state.SetParameter(command[1], value);
            return Result(HdlcResults.Success);
        }

        private byte[] ReadParameter(byte[] command)
        {
            if (command[1] == (byte)HdlcParameters.ReadPointer)
                return BitConverter.GetBytes(_state.ReadPointer).Take(3).ToArray();
            if (command[1] == (byte)HdlcParameters.SerialNumber)
                return BitConverter.GetBytes(_state.SerialNumber);
            var value = _state.GetParameter(command[1]);
            if (value == null)
                return Result(HdlcResults.NoData);
            // An indexed read names its index after the parameter, as the write did.
            return command.Length > 2 && value.Length > 0 && value[0] == command[2] ? value.Skip(1).ToArray() : value;
        }

        /// <summary>
        /// 46 00, the user, fingerprint number, index and the template's first 192 bytes; then
        /// 46 01 and the other 192, which complete the template.
        /// </summary>
        private byte[] AddTemplate(byte[] command)
        {
            if (command[1] == 0)
            {
                var user = _state.FindUser(Hdlc.BytesToInt64(command, 2, 5));
                if (user == null)
                    return Result(HdlcResults.NoData);
                _templateUser = user.Id;
                _templateFirstHalf = new HdlcTemplate { FingerprintId = command[7], Index = command[8], Data = command.Skip(9).Take(192).ToArray() };
                return Result(HdlcResults.Success);
            }
            var template = _templateFirstHalf;
            var owner = _state.FindUser(_templateUser);
            if (template == null || owner == null)
                return Result(HdlcResults.Error);
            template.Data = template.Data.Concat(command.Skip(2).Take(192)).ToArray();
            owner.Templates.RemoveAll(t => t.Index == template.Index);
            owner.Templates.Add(template);
            _templateFirstHalf = null;
            return Result(HdlcResults.Success);
        }

        /// <summary>
        /// 45, the user and a template index: two packets, the quality, fingerprint number and
        /// first half, then a byte and the second half.
        /// </summary>
        private IEnumerable<byte[]> GetTemplate(byte[] command)
        {
            var template = _state.FindUser(Hdlc.BytesToInt64(command, 1, 5))?.Templates.Find(t => t.Index == command[6]);
            if (template == null)
            {
                yield return Result(HdlcResults.NoData);
                yield break;
            }
            yield return new byte[] { 100, (byte)template.FingerprintId }.Concat(template.Data.Take(192)).ToArray();
            yield return new byte[] { 0 }.Concat(template.Data.Skip(192)).ToArray();
        }

        /// <summary>
        /// The count, four bytes, then the users' 5-byte numbers, at most fifty a packet.
        /// </summary>
        private IEnumerable<byte[]> UserList()
        {
            var ids = _state.Users.Select(u => Hdlc.Int64ToBytes(u.Id).Take(5).ToArray()).ToList();
            var first = Hdlc.Int32ToBytes(ids.Count).Concat(ids.Take(RecordsPerPacket).SelectMany(id => id)).ToArray();
            yield return first;
            for (var i = RecordsPerPacket; i < ids.Count; i += RecordsPerPacket)
                yield return ids.Skip(i).Take(RecordsPerPacket).SelectMany(id => id).ToArray();
        }

        /// <summary>
        /// F0, a 2-byte packet number (FFFF for the last) and up to 256 bytes of the image: each
        /// packet is echoed by its number, and the last one completes the file received.
        /// </summary>
        private byte[] Program(byte[] command)
        {
            var number = command[1] | (command[2] << 8);
            if (number == 0)
                _firmware.Clear();
            _firmware.AddRange(command.Skip(3));
            if (number == 0xFFFF)
            {
                _state.Firmware = _firmware.ToArray();
                _firmware.Clear();
            }
            return new[] { command[1], command[2] };
        }
    }
}
