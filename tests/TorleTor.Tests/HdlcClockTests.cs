/*
 * Tests drive TorleTor's Clock and StEliteClock over TCP against an HdlcClockServer that shares
 * one HdlcClockState object with the test. Each test seeds that state directly, calls the library,
 * then asserts both on what the library returns and on what the state holds afterwards. xUnit
 * builds a new instance for every test, so each test gets a fresh state and server. Dispose
 * disconnects every device made through NewClock and then stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HdlcClock;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>
    /// Clock and StEliteClock against the HDLC clock stand-in on 127.0.0.1.
    /// </summary>
    public class HdlcClockTests : IDisposable
    {
        /// <summary>
        /// These seeded values are the ones the tests read back: GetSerial gives "700123",
        /// GetFirmwareVersion gives "Ver 2.14", and StzLogin accepts only "1234".
        /// </summary>
        private readonly HdlcClockState _state = new HdlcClockState { Model = "ST_Elite", FirmwareVersion = "2.14", SerialNumber = 700123, StzPassword = 1234 };
        private readonly HdlcClockServer _server;
        /// <summary>
        /// Every Hardware a test makes is added here, so Dispose can disconnect it before the
        /// server stops.
        /// </summary>
        private readonly List<Hardware> _devices = new List<Hardware>();

        public HdlcClockTests()
        {
            // Port 0 lets the system pick a free port, which Connection reads back through
            // _server.Port.
            _server = new HdlcClockServer(0, _state);
            _server.Start();
        }

        public void Dispose()
        {
            _devices.ForEach(d => d.Disconnect());
            _server.Stop();
        }

        private TCPIPConnection Connection()
        {
            return new TCPIPConnection("127.0.0.1", _server.Port, 3000, 3000);
        }

        private Clock NewClock()
        {
            var clock = new Clock(Connection(), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
            _devices.Add(clock);
            return clock;
        }

        /// <summary>
        /// Each record falls at the given minute past eight on one day. The io byte is the IoFlags
        /// value that ReadsRecordsInTurnAndDumpsThem maps: 0xC0 gives Enter, 0x80 gives Exit and
        /// 0x10 gives a mission.
        /// </summary>
        private static HdlcRecord Record(long id, int minute, byte io)
        {
            return new HdlcRecord { Id = id, Time = new DateTime(2025, 3, 21, 8, minute, 0), IoFlags = io, SourceFlags = 0x01 };
        }

        [Fact]
        public void ReportsConnectionTimeSerialModelFirmwareAndEmptiness()
        {
            var clock = NewClock();
            Assert.True(clock.TestConnection());
            var time = new DateTime(2026, 5, 6, 7, 8, 9);
            clock.SetDateTime(time);
            // Time keeps running between SetDateTime and GetDateTime, so the check allows up to
            // five seconds of drift.
            Assert.InRange(clock.GetDateTime(), time, time.AddSeconds(5));
            Assert.Equal("700123", clock.GetSerial());
            Assert.Equal("ST_Elite", clock.GetModel());
            Assert.Equal("Ver 2.14", clock.GetFirmwareVersion());
            Assert.True(clock.IsEmpty());

            // Nothing listens on port 1, so the test connection must fail rather than hang.
            Assert.False(new Clock(new TCPIPConnection("127.0.0.1", 1, 1000, 1000), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc).TestConnection());
        }

        [Fact]
        public void ReadsRecordsInTurnAndDumpsThem()
        {
            _state.Records.Add(Record(11, 1, 0xC0));
            _state.Records.Add(Record(12, 2, 0x80));
            _state.Records.Add(Record(13, 3, 0x10));
            var clock = NewClock();

            var read = new List<ClockRecord>();
            // The loop reads the current record, then NextRecord advances. The cap of five stops
            // the loop if IsEmpty never turns true.
            for (; !clock.IsEmpty() && read.Count < 5; clock.NextRecord())
                read.Add((ClockRecord)clock.GetRecord());
            Assert.Equal(new long[] { 11, 12, 13 }, read.Select(r => r.ID));
            Assert.Equal(IOType.Enter, read[0].IOType);
            Assert.Equal(IOType.Exit, read[1].IOType);
            Assert.True(read[2].IsMission);
            Assert.Equal(new DateTime(2025, 3, 21, 8, 1, 0), read[0].DateTime);

            List<string> bad;
            // A second, fresh clock dumps with arguments 1 and 2 and is expected to give records
            // 12 and 13 only, with no bad lines.
            var dump = NewClock().Dump(1, 2, out bad);
            Assert.Equal(new long[] { 12, 13 }, dump.Select(r => r.ID));
            Assert.Empty(bad);

            // By date, in blocks of 90 from the newest; user 88 (0x58) leads a packet of an ST_Elite
            // and of another model.
            _state.Records.Clear();
            // This builds 100 records with ids 88 to 187, one minute apart from eight o'clock, so
            // all of them fall inside the one-day range asked for below.
            for (var id = 88; id < 188; id++)
                _state.Records.Add(new HdlcRecord { Id = id, Time = new DateTime(2025, 3, 21, 8, 0, 0).AddMinutes(id), IoFlags = 0xC0, SourceFlags = 0x01 });
            // The write pointer of 100 covers every record. At 90 per block, that takes one block
            // of 90 and one of 10.
            _state.SetParameter((byte)HdlcParameters.WritePointer, new byte[] { 100, 0, 0 });
            foreach (var model in new[] { "ST_Elite", "ST_Pro" })
            {
                _state.Model = model;
                var byDate = NewClock().HdlcDump(100, new DateTime(2025, 3, 21), new DateTime(2025, 3, 22), out bad);
                // Only the set of ids is compared, sorted, because the blocks come from the newest
                // backwards.
                Assert.Equal(Enumerable.Range(88, 100).Select(id => (long)id), byDate.Select(r => r.ID).OrderBy(id => id));
            }
        }

        [Fact]
        public void AddsGetsListsAndDeletesUsers()
        {
            var clock = NewClock();
            var user = new EmployeeRecord { EmployeeId = 501, CardId = "1234567", FirstName = "Leila", LastName = "Karimi", SectionId = 4, IsIoAllowed = true };
            Assert.Equal(HdlcResults.Success, clock.AddUpdateUser(user));
            // A user with no card and an empty last name must be accepted too.
            Assert.Equal(HdlcResults.Success, clock.AddUpdateUser(new EmployeeRecord { EmployeeId = 502, FirstName = "Omid", LastName = "" }));

            EmployeeRecord read;
            Assert.True(clock.GetUserInfo(501, out read));
            Assert.Equal("Leila", read.FirstName);
            Assert.Equal("Karimi", read.LastName);
            // The seven-digit card comes back zero-padded to ten digits.
            Assert.Equal("0001234567", read.CardId);
            Assert.Equal(4, read.SectionId);
            Assert.True(read.IsIoAllowed);
            Assert.Equal(new long[] { 501, 502 }, clock.GetUserList());

            Assert.True(clock.DeleteUser(501));
            Assert.Equal(new long[] { 502 }, clock.GetUserList());
        }

        [Fact]
        public void AddsGetsListsAndDeletesTemplates()
        {
            _state.Users.Add(new HdlcUser { Id = 600, FirstName = "Sina" });
            var clock = NewClock();
            // The template is 384 bytes. Taking i % 251 makes the bytes vary and keeps each one
            // under 256.
            var template = Enumerable.Range(0, 384).Select(i => (byte)(i % 251)).ToArray();
            ScanState scan;
            Assert.Equal(HdlcResults.Success, clock.AddTemplateStVision(600, 3, 0, template, out scan));

            int fingerprintId, quality;
            byte[] data;
            Assert.Equal(HdlcResults.Success, clock.GetTemplate(600, 0, out fingerprintId, out data, out quality));
            Assert.Equal(3, fingerprintId);
            Assert.Equal(template, data);
            EmployeeRecord user;
            Assert.True(clock.GetUserInfo(600, out user));
            Assert.True(user.Fingerprints[3]);

            Assert.Equal(HdlcResults.Success, clock.DeleteTemplate(600, 3, out scan));
            // Once the only template is deleted, deleting all templates reports NoData, and the
            // state keeps none.
            Assert.Equal(HdlcResults.NoData, clock.DeleteAllTemplates(600, out scan));
            Assert.Empty(_state.Users.Single().Templates);
        }

        [Fact]
        public void TakesTheValidCards()
        {
            var cards = Enumerable.Range(1, 40).Select(i => (12345600 + i).ToString()).ToList();
            Assert.True(NewClock().SendValidCards(cards.ToList()));
            // The list ends with a SUB byte that no answer follows.
            for (var wait = 0; wait < 50 && _state.ValidCards.Count == 0; wait++)
                System.Threading.Thread.Sleep(100);
            Assert.Equal(cards, _state.ValidCards);
        }

        [Fact]
        public void KeepsTheSettingsItIsGiven()
        {
            var clock = NewClock();
            Assert.True(clock.SetSpeakerState(true));
            Assert.True(clock.GetSpeakerState());
            Assert.True(clock.SetSpeakerState(false));
            Assert.False(clock.GetSpeakerState());
            Assert.True(clock.SetMifareSector(9));
            Assert.Equal(9, clock.GetMifareSector());
            Assert.True(clock.SetLanguage("english"));
            // The language is sent in lower case and read back in upper case.
            Assert.Equal("ENGLISH", clock.GetLanguage());
            Assert.True(clock.SetSerial(800900));
            Assert.Equal("800900", clock.GetSerial());
            // Day 7 goes out as 0, and the same alarms can be sent again.
            var alarms = new Alarms { DayOfWeek = 7, Duration = 5 };
            Assert.True(clock.SendAlarms(true, alarms));
            Assert.True(clock.SendAlarms(true, alarms));
            Assert.Equal(new byte[] { 7, 5, 0, 0, 0 }, _state.GetParameter((int)HdlcParameters.Alarm));
        }

        [Fact]
        public void EliteLogsInWithTheRightStzPasswordOnly()
        {
            var elite = new StEliteClock(Connection(), ProtocolType.Hdlc, 1, ProtocolType.Hdlc, "");
            _devices.Add(elite);
            // SetStz is called before any StzLogin.
            elite.SetStz();
            // A wrong STZ password must be refused before the right one is accepted.
            Assert.False(elite.StzLogin("999"));
            Assert.True(elite.StzLogin("1234"));
            Assert.True(elite.StzLogOut());
        }

        [Fact]
        public void ProgramsTheDeviceFromAFile()
        {
            var image = Path.GetTempFileName();
            // The 700 bytes come from i * 7 wrapping within a byte, so the image is not a
            // repeating run of one value.
            var content = Enumerable.Range(0, 700).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(image, content);
            int packets;
            try
            {
                Assert.True(NewClock().ProgramDevice(image, out packets));
            }
            finally
            {
                // The temporary image is deleted even if ProgramDevice throws.
                File.Delete(image);
            }
            Assert.Equal(content, _state.Firmware);
        }

        [Fact]
        public void InPcCheckModeAKeepAliveBringsTheWaitingPunchAndItsAnswerReachesTheClock()
        {
            _state.PcCheckPunches.Add(Record(3001, 10, 3));
            var clock = NewClock();
            // Outside PC check mode, asking for a PC check record throws.
            Assert.Throws<PcCheckModeException>(() => clock.GetPcCheckRecord());
            clock.InPcCheckMode = true;
            clock.PcCheckRecordWaitForRefresh = 2;
            var punch = clock.GetPcCheckRecord();
            // The punch seeded in the state arrives through the PC check path with its id and
            // minute intact.
            Assert.Equal(3001, punch.ID);
            Assert.Equal(new DateTime(2025, 3, 21, 8, 10, 0), punch.DateTime);
            Assert.True(clock.SendPcCheckAnswer(TorleTor.Enum.PcCheckResopnse.NotAuthorized, "No entry"));
            // The server logs each answer as the punch id, the response's code and the text. For
            // NotAuthorized that is "3001 0 No entry".
            Assert.Equal(new[] { "3001 0 No entry" }, _state.PcCheckAnswers);
            // Once the only waiting punch has been answered, no further punch comes.
            Assert.Null(clock.GetPcCheckRecord());
        }
    }
}
