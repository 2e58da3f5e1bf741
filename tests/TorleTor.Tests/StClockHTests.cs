/*
 * Tests StClockH against a terminal backed by an XML file, and UHFControler against a reader on
 * the loopback address. Each StClockH test copies hysoonterminal.xml to a unique temp file and
 * points FKATTEND_TERMINAL at it, so the test's edits and the clock's changes stay in that copy;
 * Dispose clears the variable and deletes the file. Arrange edits the file before a clock is
 * built, and ReadAll drains records through IsEmpty, GetRecord and NextRecord.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConsoleApplication1;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>
    /// StClockH on the FKAttendDLL stand-in's simulated Hysoon terminal, each test with its own copy
    /// of the terminal's file.
    /// </summary>
    public class StClockHTests : IDisposable
    {
        /// <summary>
        /// The "N" Guid format makes the file name unique for each test instance.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "hysoon-" + Guid.NewGuid().ToString("N") + ".xml");

        public StClockHTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hysoonterminal.xml"), _file);
            Environment.SetEnvironmentVariable("FKATTEND_TERMINAL", _file);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FKATTEND_TERMINAL", null);
            File.Delete(_file);
        }

        /// <summary>
        /// Loads the terminal state, applies the change and saves it back to this test's copy.
        /// </summary>
        private static void Arrange(Action<HysoonTerminalState> change)
        {
            var state = HysoonTerminalState.Load();
            change(state);
            state.Save();
        }

        private static StClockH Clock(string ip = "127.0.0.1")
        {
            // Fixed port 5005, with 3000 ms for both timeouts.
            return new StClockH(new TCPIPConnection(ip, 5005, 3000, 3000));
        }

        private static List<FaceIdRecord> ReadAll(StClockH clock)
        {
            var records = new List<FaceIdRecord>();
            for (; !clock.IsEmpty(); clock.NextRecord())
                records.Add((FaceIdRecord)clock.GetRecord());
            return records;
        }

        [Fact]
        public void ConnectsReadsSerialTimeUsersAndRecordsThenDeletesTheReadRecords()
        {
            var clock = Clock();
            clock.Connect();
            Assert.True(clock.Connected);
            Assert.Equal("SIM-HYSOON-0004", clock.GetSerial());
            string serial;
            Assert.True(clock.GetSerialNumber(out serial));
            // GetSerialNumber yields only "4", while GetSerial gives the full "SIM-HYSOON-0004".
            Assert.Equal("4", serial);

            var time = new DateTime(2026, 2, 3, 4, 5, 6);
            clock.SetDateTime(time);
            // Up to five seconds of drift between setting the time and reading it back is allowed.
            Assert.InRange(clock.GetDateTime(), time, time.AddSeconds(5));
            // Disabling shows in the file as Enabled false, and the device is enabled again before
            // the rest of the test.
            clock.ChangeDeviceAbility(false);
            Assert.False(HysoonTerminalState.Load().Enabled);
            clock.ChangeDeviceAbility(true);

            var users = clock.GetUserList();
            Assert.Equal(new long[] { 1, 2 }, users.Select(u => u.Id));
            // Only the first four bytes of the face data are compared.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, users[0].FaceDataBytes.Take(4));
            Assert.Equal("1234", users[1].Password);
            Assert.Equal(1, users[1].Privilege);

            var records = ReadAll(clock);
            Assert.Equal(new long[] { 1, 2 }, records.Select(r => r.ID));
            Assert.True(records[0].FingerPrint);
            Assert.True(records[1].Card);
            Assert.Equal(new DateTime(2025, 3, 21, 17, 30, 0), records[1].DateTime);
            // The batch used up and nothing new from the read mark: the log is emptied.
            Assert.Empty(HysoonTerminalState.Load().Records);
            clock.Disconnect();
            Assert.False(clock.Connected);
        }

        [Fact]
        public void ATerminalWithStringIdsListsItsUsersAndRecords()
        {
            Arrange(state =>
            {
                state.StringIds = true;
                // With string ids, "0101" is read back as the number 101.
                state.Users[0].Id = "0101";
                state.Records[0].Id = "0101";
            });
            var clock = Clock();
            Assert.Equal(new long[] { 101, 2 }, clock.GetUserList().Select(u => u.Id));
            Assert.Equal(new long[] { 101, 2 }, ReadAll(clock).Select(r => r.ID));
        }

        [Fact]
        public void ConnectIsRefusedAtAnotherAddressOrWithAnotherPasswordAndAConnectedClockGoesOn()
        {
            // This clock connects first and must still answer GetSerial after the two later
            // connects have failed.
            var connected = new StClockH(new TCPIPConnection("127.0.0.1", 5005, 3000, 3000), 1);
            connected.Connect();
            Assert.Equal("No terminal answers at that address and port", Assert.Throws<HardwareException>(() => Clock("127.0.0.2").Connect()).Message);
            // The password in the file is changed after the first clock has connected, so only the
            // new connect is refused.
            Arrange(state => state.Password = 7);
            var clock = Clock();
            Assert.Equal("Wrong communication password", Assert.Throws<HardwareException>(() => clock.Connect()).Message);
            Assert.False(clock.Connected);
            Assert.Equal("SIM-HYSOON-0004", connected.GetSerial());
        }
    }

    /// <summary>UHFControler on the MR6100 stand-in's simulated reader.</summary>
    public class UhfReaderTests
    {
        [Fact]
        public void ConnectsReadsItsFirmwareAndRaisesTheTagsInItsField()
        {
            // No reader answers at port 101, so Connect returns false.
            Assert.False(new UHFControler("127.0.0.1", 101).Connect());
            using (var reader = new UHFControler("127.0.0.1"))
            {
                Assert.True(reader.Connect());
                Assert.Equal("UHF LongRangeReader Ver: 01.05", reader.GetDeviceInfo());
                var tags = new HashSet<string>();
                // A HashSet keeps each tag once however often it is read, and the lock guards it
                // against the event handler. The loop below waits up to five seconds for two tags.
                reader.GetRecordRaised += (sender, e) => { lock (tags) tags.Add(e.RecordData.Data); };
                reader.Start();
                for (var wait = 0; wait < 50 && tags.Count < 2; wait++)
                    System.Threading.Thread.Sleep(100);
                Assert.True(reader.Disconnect());
                lock (tags)
                    Assert.Equal(new[] { "00001234", "00005678" }, tags.OrderBy(t => t));
            }
        }
    }
}
