// Stand-in for a clock that speaks the text protocol on an RS232 or RS485 line (a time clock, a bus
// ticket charger or a SydeRa parking clock), which can't be had here: a TCP listener on 127.0.0.1,
// reached directly or through the socat serial bridge. It reads the commands as TorleTor's RS232,
// RS485, RS485_AccessControl and RS485_GPS protocols encode them (RS485 frames to another address are
// not answered) and answers from the state in TextClockState, which it keeps in its settings file:
// replies framed as 01 01 01, the text and its XOR check, then CR; the one-character replies of
// RS232 and the valid-card chunks' N/F/R come bare. Written from what the library sends and parses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TextClock
{
    public class TextClockServer
    {
        private static readonly Encoding Text = Encoding.GetEncoding(1252);
        private readonly TcpListener _listener;
        private readonly TextClockState _state;
        private readonly object _lock = new object();
        private StringBuilder _validCards;
        private int _chunkStart;

        public TextClockServer(int port, TextClockState state)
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

        private bool Rs232 => _state.Protocol == "RS232";

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var command = new List<byte>();
                try
                {
                    if (_state.Kind == "SydeRa")
                        new Thread(() => PushHits(stream)) { IsBackground = true }.Start();
                    else
                        PushPcCheck(stream);
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        string text = null;
                        if (_validCards != null && (Rs232 || b < 0x80))
                        {
                            Write(stream, ValidCardsText((byte)b));
                            continue;
                        }
                        if (Rs232)
                        {
                            if (b == 0x0D || b == 0x14)
                            {
                                if (command.Count > 0) text = Text.GetString(command.ToArray());
                                command.Clear();
                            }
                            else if (command.Count == 0 && b < 0x20)
                                text = ((char)(b + 0x40)).ToString();
                            else
                                command.Add((byte)b);
                        }
                        else
                        {
                            command.Add((byte)b);
                            if (command.Count < 3 || (b & 0xC0) != 0xC0) continue;
                            var frame = command.ToArray();
                            command.Clear();
                            if (!ForMe(frame[0], frame[1])) continue;
                            text = new string(frame.Skip(2).Take(frame.Length - 3).Select(c => (char)((c & 0x3F) + 0x20)).ToArray()).TrimEnd('^');
                        }
                        if (text == null) continue;
                        string reply;
                        lock (_lock)
                        {
                            reply = Answer(text);
                            _state.Save();
                        }
                        Write(stream, reply);
                        if (text == "P") PushPcCheck(stream);
                    }
                }
                catch (IOException)
                {
                    // The line went away.
                }
            }
        }

        private bool ForMe(byte first, byte second)
        {
            var a = _state.Address;
            switch (_state.Protocol)
            {
                case "RS485_AccessControl": return first == (a & 0x0F) && second == (0x40 | a >> 4);
                case "RS485_GPS": return first == (a >> 6 & 0x3F) && second == (a & 0x3F) + 0x40;
                default: return first == Convert.ToByte(a.ToString(), 16) && second == (0x40 | first);
            }
        }

        private void Write(Stream stream, string reply)
        {
            if (string.IsNullOrEmpty(reply)) return;
            var bytes = _state.Protocol == "RS485_GPS" && reply.StartsWith("\x01\x01\x01") ? Multidrop(reply) : Text.GetBytes(reply);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// RS485_GPS answers in the multidrop code that RS485_GPS.DecodePacket undoes: 01 01 01, each
        /// character of the text and its check as 80 + (c - 20) (below 20 as it is), and in place of
        /// the CR an end byte, C0 with the XOR of the bytes before it.
        /// </summary>
        private static byte[] Multidrop(string framed)
        {
            var bytes = new List<byte> { 1, 1, 1 };
            bytes.AddRange(framed.Substring(3, framed.Length - 4).Select(c => c < 0x20 ? (byte)c : (byte)(0x80 | (c - 0x20) & 0x3F)));
            bytes.Add((byte)(bytes.Aggregate(0, (x, b) => x ^ b) & 0x3F | 0xC0));
            return bytes.ToArray();
        }

        /// <summary>01 01 01, the text, its XOR check and CR; a check of 0 (or, where asked, LF, CR or SUB) gets 64 added.</summary>
        private static string Framed(string data, bool shiftControls = false)
        {
            var check = data.Aggregate(0, (x, c) => x ^ c);
            if (check == 0 || shiftControls && (check == 10 || check == 13 || check == 26)) check += 64;
            return "\x01\x01\x01" + data + (char)check + "\r";
        }

        /// <summary>A short answer: bare on RS232, framed on RS485.</summary>
        private string Short(string data) => Rs232 ? data : Framed(data);

        private DateTime Now => DateTime.Now.AddSeconds(_state.ClockOffsetSeconds);

        /// <summary>The time as the clock's calendar writes it, yyyyMMdd then the rest of the format.</summary>
        private string Calendar(DateTime time, string rest)
        {
            if (!_state.Solar) return time.ToString("yyyyMMdd" + rest, CultureInfo.InvariantCulture);
            var persian = new PersianCalendar();
            return persian.GetYear(time).ToString("0000") + persian.GetMonth(time).ToString("00") + persian.GetDayOfMonth(time).ToString("00")
                   + time.ToString(rest, CultureInfo.InvariantCulture);
        }

        private string Answer(string text)
        {
            var s = _state;
            // A bus ticket charger knows only A, C, I and E, and hands out charges where a clock hands out records.
            var charger = s.Kind == "BusTicketCharger";
            if (charger && text != "A" && text != "C" && text != "I" && text != "E")
                return Short("?");
            var held = charger ? s.Charges.Count : s.Records.Count;
            if (text.StartsWith("ADEC="))
                return Decrement(ulong.Parse(text.Substring(5)));
            if (text.StartsWith("T") && text.Length == 14)
            {
                // The date comes Gregorian whatever the clock's own calendar.
                var set = DateTime.ParseExact(text.Substring(1, 8) + text.Substring(10, 4), "yyyyMMddHHmm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None);
                // The clock starts the minute set at its first second.
                s.ClockOffsetSeconds = Math.Ceiling((set - DateTime.Now).TotalSeconds);
                return Short("G");
            }
            if (text.StartsWith("OM") || text.StartsWith("DM") || text.StartsWith("OR") || text == "O" || text == "D")
            {
                if (s.PcCheckPunches.Count == 0) return Short("E");
                s.PcCheckAnswers.Add(s.PcCheckPunches[0].Id + " " + text);
                s.PcCheckPunches.RemoveAt(0);
                return Short("G");
            }
            switch (text)
            {
                case "A": return Short(s.ReadPointer < held ? "0" : "1");
                case "C":
                    if (s.ReadPointer >= held) return Framed("");
                    if (charger)
                    {
                        var c = s.Charges[s.ReadPointer];
                        return Framed(c.Id.ToString("00000000") + c.CardId.ToString("00000000") + c.SellerId.ToString("00000000") + c.Value.ToString("X8")
                                      + Calendar(c.Time, "HHmm").Substring(2));
                    }
                    var record = s.Records[s.ReadPointer];
                    return Framed(record.Id.ToString("00000000") + Calendar(record.Time, "HHmm").Substring(4) + record.Type1 + record.Type2 + "A");
                case "I":
                    if (s.ReadPointer < held) s.ReadPointer++;
                    return Short("G");
                case "E": return Framed(Calendar(Now, ((int)Now.DayOfWeek + 1) + "HHmm"));
                case "G": return Short("!");
                case "X": return Framed(s.Model);
                case "AFV?": return Rs232 ? s.Firmware + "\r" : Framed(s.Firmware);
                case "ACFG?": return Framed(s.Serial);
                case "S": return Short(s.PcCheck ? "Y" : "N");
                case "P":
                case "Q":
                    s.PcCheck = text == "P";
                    return Short("G");
                case "ALST":
                    _validCards = new StringBuilder();
                    _chunkStart = 0;
                    return Short("OK");
                default:
                    // Commands this clock does not know, ASN? among them.
                    return Rs232 ? "?\r" : Framed("?");
            }
        }

        /// <summary>
        /// After ALST the valid cards come as plain text: chunks of cards, each ended by LF and CR,
        /// closed by a 2-digit check and ';', answered N, F once the EEEE... card has come, or R
        /// for a wrong check; SUB (1A) ends the list.
        /// </summary>
        private string ValidCardsText(byte b)
        {
            lock (_lock)
            {
                if (b == 0x1A)
                {
                    _state.ValidCards = _validCards.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(card => card.Trim('E').Length > 0).ToList();
                    _validCards = null;
                    _state.Save();
                    return null;
                }
                _validCards.Append((char)b);
                var all = _validCards.ToString();
                if (b != ';') return null;
                var chunk = all.Substring(_chunkStart, all.Length - _chunkStart - 3);
                var check = 0;
                for (var i = 1; i < chunk.Length; i += 2)
                    if (chunk[i] != '\n' && chunk[i] != '\r')
                        check ^= Convert.ToInt32(chunk.Substring(i - 1, 2), 16);
                if (check.ToString("X2") != all.Substring(all.Length - 3, 2))
                {
                    _validCards.Length = _chunkStart;
                    return "R";
                }
                _validCards.Length = _chunkStart = all.Length - 3;
                return chunk.Contains("EEEEEEEE") ? "F" : "N";
            }
        }

        /// <summary>While the PC check is on, the punches waiting for an answer: ESC P C, the address, user, time, types and check, then CR.</summary>
        private void PushPcCheck(Stream stream)
        {
            string lines;
            lock (_lock)
            {
                if (!_state.PcCheck) return;
                lines = string.Concat(_state.PcCheckPunches.Select(p =>
                {
                    var data = (_state.Address % 100).ToString("00") + p.Id.ToString("00000000") + Calendar(p.Time, "HHmm").Substring(4) + p.Type1 + p.Type2;
                    return "\x1bPC" + Framed(data, true).Substring(3);
                }));
            }
            Write(stream, lines);
        }

        /// <summary>The address character, the card's 16 hex digits and its type in 2.</summary>
        private string CardHeader(SydeRaCard card) => (char)_state.Address + card.Id + ((byte)card.Type).ToString("X2");

        private static string Hex(IEnumerable<byte> bytes) => string.Concat(bytes.Select(b => b.ToString("X2")));

        /// <summary>ADEC=amount: takes the amount off the card on the reader and answers the transaction (33 or 45 bytes, credit and amount first).</summary>
        private string Decrement(ulong amount)
        {
            var card = _state.Card;
            if (card == null) return Framed("NO TAGS");
            if (card.Credit < amount) return Framed("LOW CREDIT");
            card.Credit -= amount;
            var data = BitConverter.GetBytes((uint)card.Credit).Concat(BitConverter.GetBytes((uint)amount))
                .Concat(new byte[card.Type == TorleTor.SydeRaCardType.CityWay ? 25 : 37]);
            return Framed(CardHeader(card) + Hex(data), true);
        }

        /// <summary>A SydeRa clock reports each card hit: header, credit (4 bytes, low first) and the month, day, hour and minute.</summary>
        private void PushHits(Stream stream)
        {
            Thread.Sleep(1000);
            while (true)
            {
                lock (_lock)
                {
                    if (_state.Hits.Count == 0) return;
                    var hit = _state.Hits[0];
                    try
                    {
                        Write(stream, Framed(CardHeader(hit) + Hex(BitConverter.GetBytes((uint)hit.Credit)) + Calendar(hit.Time, "HHmm").Substring(4), true));
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {
                        return;
                    }
                    _state.Hits.RemoveAt(0);
                    _state.Save();
                }
                Thread.Sleep(300);
            }
        }
    }
}
