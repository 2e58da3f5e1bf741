/*
 * Tests Clock, RestaurantClock, BusTicketCharger and SydeRaParkingClock against a text-clock
 * server over one shared state object. Each test sets protocol, kind, calendar and queued data on
 * that state before calling the device, and reads what arrived from it afterwards. The constructor
 * seeds records 1001 at 08:02 and 1002 at 17:31 and starts a fresh server per test; Dispose stops
 * it. Line gives every clock its own TCP connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TextClock;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>Clocks on the text protocol (RS232, RS485 and its variants) against the text-clock stand-in.</summary>
    public class TextClockTests : IDisposable
    {
        private readonly TextClockState _state = new TextClockState();
        private readonly TextClockServer _server;

        public TextClockTests()
        {
            _state.Records.Add(new TextRecord { Id = 1001, Time = new DateTime(2026, 3, 21, 8, 2, 0) });
            _state.Records.Add(new TextRecord { Id = 1002, Time = new DateTime(2026, 3, 21, 17, 31, 0), Type2 = "02" });
            _server = new TextClockServer(0, _state);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// One timeout value is used for both timeout arguments; some tests pass shorter ones.
        /// </summary>
        private TCPIPConnection Line(int timeout = 3000) => new TCPIPConnection("127.0.0.1", _server.Port, timeout, timeout);

        /// <summary>
        /// Collects record ids until the clock reports empty; records already handed out do not
        /// come back on a second call.
        /// </summary>
        private static List<long> Records(Hardware clock)
        {
            var ids = new List<long>();
            for (; !clock.IsEmpty(); clock.NextRecord())
                ids.Add(clock.GetRecord().ID);
            return ids;
        }

        [Fact]
        public void AnRs232ClockReportsItselfSetsItsTimeAndHandsOutItsRecordsOnce()
        {
            var clock = new Clock(Line(), ProtocolType.RS232, 1, ProtocolType.Hdlc);
            Assert.Equal("40012345", clock.GetSerial());
            Assert.Equal("ST-232", clock.GetModel());
            Assert.Equal("3.25", clock.GetFirmwareVersion());
            clock.SetDateTime(new DateTime(2026, 5, 2, 10, 30, 0));
            // The time read back must lie within one minute of the time set.
            Assert.InRange(clock.GetDateTime(), new DateTime(2026, 5, 2, 10, 30, 0), new DateTime(2026, 5, 2, 10, 31, 0));
            Assert.Equal(new long[] { 1001, 1002 }, Records(clock));
            Assert.Empty(Records(clock));
            // GetUserList on this clock throws HardwareException.
            Assert.Throws<HardwareException>(() => clock.GetUserList());
            clock.Disconnect();
        }

        [Fact]
        public void Rs485ClocksAnswerOnlyAtTheirAddressAndASolarClockKeepsItsCalendar()
        {
            _state.Solar = true;
            // The read pointer is reset on each pass, so every protocol reads record 1001 again.
            foreach (var protocol in new[] { "RS485", "RS485_AccessControl", "RS485_GPS" })
            {
                _state.Protocol = protocol;
                _state.ReadPointer = 0;
                var clock = new Clock(Line(), (ProtocolType)System.Enum.Parse(typeof(ProtocolType), protocol), 1, ProtocolType.Hdlc) { Adress16 = 1 };
                // Under the solar calendar the clock still reports the current time as a DateTime,
                // and its DateType becomes Solar.
                Assert.InRange(clock.GetDateTime(), DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));
                Assert.Equal(DateType.Solar, clock.DateType);
                Assert.True(clock.IsEmpty() == false);
                Assert.Equal(new DateTime(2026, 3, 21, 8, 2, 0), clock.GetRecord().DateTime);
                clock.Disconnect();
            }
            _state.Protocol = "RS485";
            var solar = new Clock(Line(), ProtocolType.RS485, 1, ProtocolType.Hdlc);
            var time = new DateTime(2026, 5, 4, 10, 30, 0);
            solar.SetDateTime(time);
            Assert.InRange(solar.GetDateTime(), time, time.AddMinutes(1));
            Assert.Equal(DateType.Solar, solar.DateType);
            solar.Disconnect();
            // A clock at address 2 gets no valid answer, so GetDateTime throws
            // InvalidRecordException; the shorter timeout limits the wait.
            var other = new Clock(Line(1000), ProtocolType.RS485, 2, ProtocolType.Hdlc);
            Assert.Throws<InvalidRecordException>(() => other.GetDateTime());
            other.Disconnect();
        }

        [Fact]
        public void ValidCardsReachTheClockInChecksummedChunks()
        {
            var clock = new Clock(Line(), ProtocolType.RS485, 1, ProtocolType.Hdlc);
            _state.Protocol = "RS485";
            // Forty eight-digit cards, 00001001 through 00001040.
            var cards = Enumerable.Range(1, 40).Select(i => (1000 + i).ToString("00000000")).ToList();
            // A copy is passed, so cards keeps the expected order for the comparison whatever
            // SendValidCards does with its list.
            Assert.True(clock.SendValidCards(new List<string>(cards)));
            Thread.Sleep(200);
            Assert.Equal(cards, _state.ValidCards);
            clock.Disconnect();
        }

        [Fact]
        public void ThePcCheckReadsTheWaitingPunchesAndEachAnswerReachesTheClock()
        {
            _state.PcCheckPunches.Add(new TextRecord { Id = 2001, Time = new DateTime(2026, 3, 21, 12, 5, 0) });
            _state.PcCheckPunches.Add(new TextRecord { Id = 2002, Time = new DateTime(2026, 3, 21, 12, 7, 0) });
            var clock = new Clock(Line(), ProtocolType.RS232, 1, ProtocolType.Hdlc);
            // PC check is off at first; after it is switched on, 300 ms pass before the waiting
            // punches are read.
            Assert.False(clock.GetPCCheckState());
            Assert.True(clock.SetPCCheckState(true));
            Thread.Sleep(300);
            var punches = clock.GetPCCheck();
            Assert.Equal(new long[] { 2001, 2002 }, punches.Select(p => p.ID));
            Assert.Equal(new DateTime(2026, 3, 21, 12, 5, 0), punches[0].DateTime);
            // Answers go to the punches in order: true is recorded as "2001 O" and false as "2002
            // D".
            Assert.True(clock.SetPCCheck(true, "Welcome", ""));
            Assert.True(clock.SetPCCheck(false, "Denied", ""));
            Assert.Equal(new[] { "2001 O", "2002 D" }, _state.PcCheckAnswers);
            clock.Disconnect();

            _state.Protocol = "RS485";
            _state.PcCheckPunches.Add(new TextRecord { Id = 2003, Time = new DateTime(2026, 3, 21, 12, 9, 0) });
            var restaurant = new RestaurantClock(Line(), ProtocolType.RS485, 1, ProtocolType.Hdlc);
            // Punch 2003's answer is the third one recorded, at index 2; in the pattern that
            // checks it, the class [0-?] covers 0x30 through 0x3F.
            Assert.True(restaurant.SetReservePcCheck(true, "Enjoy", "", new ReserveData { ReservedFood = ReservedFood.Food2, Dessert1Reserved = true }));
            // 40 + food 2 + dessert 1: 'R', then the two 16-character lines, each character as two digits.
            Assert.Matches("^2003 ORR[0-?]{64}$", _state.PcCheckAnswers[2]);
            restaurant.Disconnect();
        }

        [Fact]
        public void ABusTicketChargerMadeOnAConnectionReadsItsTimeAndCharges()
        {
            _state.Kind = "BusTicketCharger";
            _state.Solar = true;
            _state.Charges.Add(new BusCharge { Id = 1, CardId = 77001234, SellerId = 501, Value = 20000, Time = new DateTime(2020, 3, 25, 9, 10, 0) });
            // Persian 1405: the record's two-digit year is 05.
            _state.Charges.Add(new BusCharge { Id = 2, CardId = 77001235, SellerId = 501, Value = 5000, Time = new DateTime(2026, 3, 25, 9, 10, 0) });
            // The charger is built on the connection alone and given a 500 ms timeout.
            var charger = new BusTicketCharger(Line(500));
            Assert.InRange(charger.GetDateTime(), DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));
            Assert.False(charger.IsEmpty());
            var charge = (BusChargeRecord)charger.GetRecord();
            // The charge's fields come back as written, including its 2020 date.
            Assert.Equal(new object[] { 1L, 77001234L, 501L, 20000L, new DateTime(2020, 3, 25, 9, 10, 0) },
                new object[] { charge.ID, charge.ChargeCardId, charge.SellerId, charge.ChargeValue, charge.DateTime });
            charger.NextRecord();
            Assert.Equal(new DateTime(2026, 3, 25, 9, 10, 0), charger.GetRecord().DateTime);
            charger.NextRecord();
            // After two NextRecord calls both charges have been read and the charger is empty.
            Assert.True(charger.IsEmpty());
            charger.Disconnect();
        }

        [Fact]
        public void ASydeRaClockReportsCardHitsAndTakesCreditOffTheCardOnItsReader()
        {
            _state.Kind = "SydeRa";
            _state.Solar = true;
            _state.Hits.Add(new SydeRaCard { Id = "00000000E5F60718", Type = SydeRaCardType.CityPay, Credit = 90, Time = new DateTime(2026, 3, 21, 9, 5, 0) });
            // Hits are pushed to the clock on their own, while Card is the card on the reader,
            // holding 300 credit.
            _state.Card = new SydeRaCard { Id = "00000000A1B2C3D4", Type = SydeRaCardType.CityWay, Credit = 300 };
            using (var bridge = new SerialBridge())
            {
                bridge.Join(7, _server.Port, true);
                var clock = new SydeRaParkingClock(new SerialConnection(7, 9600, System.IO.Ports.Parity.None, 3000, 3000), ProtocolType.RS232, 1, 1, EncryptionMode.None);
                var hits = new List<SydeRaRecord>();
                // Hits arrive through the event and are locked on add and on read; the clock gets
                // 2.5 seconds to report them.
                clock.CardHited += (sender, e) => { lock (hits) hits.Add(e.CardSpecification); };
                clock.Connect();
                Thread.Sleep(2500);
                lock (hits)
                {
                    // The hex id "00000000E5F60718" is reported as the number 0xE5F60718.
                    Assert.Equal(0xE5F60718UL, hits.Single().ID);
                    Assert.Equal(90UL, hits[0].Credit);
                    Assert.Equal(new DateTime(2026, 3, 21, 9, 5, 0), hits[0].HitDate);
                }
                SydeRaRecord record;
                // Taking 150 from 300 succeeds and returns the reader card's record with 33 bytes
                // of transaction data. Then 1000 against the remaining 150 gives LowCredit and
                // leaves the card at 150.
                Assert.Equal(SydeRaComamndResult.SuccessfulCommand, clock.SetCreditDecrement(150, out record));
                Assert.Equal(0xA1B2C3D4UL, record.ID);
                Assert.Equal(33, record.TranscationProvData.Length);
                Assert.Equal(SydeRaComamndResult.LowCredit, clock.SetCreditDecrement(1000, out record));
                Assert.Equal(150UL, _state.Card.Credit);
                clock.Disconnect();
            }
        }
    }
}
