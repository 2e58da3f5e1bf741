/*
 * Exercises BioDevice against a simulated BioStation whose state is an XML file named by
 * BSSDK_TERMINAL. Each test gets a fresh copy of the file, which Dispose deletes. Tests seed the
 * log through BioStationState, drive BioDevice over a TCPIPConnection on port 1470, then reload
 * the state to see what the device changed. Port 1471 covers the case where the terminal does not
 * answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>BioDevice on the BSSDK stand-in's simulated BioStation, each test with its own copy of its file.</summary>
    public class BioDeviceTests : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), "bio-" + Guid.NewGuid().ToString("N") + ".xml");

        public BioDeviceTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bioterminal.xml"), _file);
            Environment.SetEnvironmentVariable("BSSDK_TERMINAL", _file);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BSSDK_TERMINAL", null);
            File.Delete(_file);
        }

        private static BioDevice Device(int port = 1470)
        {
            // Defaults to 1470, the port on which these tests expect the simulated terminal to
            // answer.
            return new BioDevice(new TCPIPConnection("127.0.0.1", port, 3000, 3000));
        }

        [Fact]
        public void ReadsEveryPunchInOrderThenDeletesTheLog()
        {
            // Of the two entries added here, only the second comes back (ID 13 at 07:45:30); user
            // 99 is not in the expected list, and IDs 11 and 12 come from the copied file.
            var state = BioStationState.Load();
            state.Log.Add(new BioLogEntry { EventType = 20, Time = new DateTime(2025, 3, 21, 9, 0, 0), UserId = 99 });
            state.Log.Add(new BioLogEntry { EventType = 39, TnaEvent = 2, Time = new DateTime(2025, 3, 22, 7, 45, 30), UserId = 13 });
            state.Save();
            var bio = Device();
            Assert.True(bio.TestConnection(false, false, true));
            var records = new List<FaceIdRecord>();
            // Cursor walk: IsEmpty ends the loop, GetRecord reads the current record and
            // NextRecord advances.
            for (; !bio.IsEmpty(); bio.NextRecord())
                records.Add((FaceIdRecord)bio.GetRecord());
            Assert.Equal(new long[] { 11, 12, 13 }, records.Select(r => r.ID));
            Assert.Equal(new[] { new DateTime(2025, 3, 21, 8, 0, 0), new DateTime(2025, 3, 21, 17, 0, 0), new DateTime(2025, 3, 22, 7, 45, 30) },
                records.Select(r => r.DateTime));
            Assert.Equal(new[] { IOType.Enter, IOType.Exit, IOType.None }, records.Select(r => r.IOType).ToArray());
            // The third record, the one seeded with TnaEvent 2, is expected to come back as a
            // mission with IOType None.
            Assert.True(records[2].IsMission);

            Assert.True(bio.DeleteAllRecords());
            Assert.Empty(BioStationState.Load().Log);
        }

        [Fact]
        public void SetsItsTimeReportsModelAndFirmwareAndKeepsTheConfigurationWritten()
        {
            var bio = Device();
            bio.Connect();
            var time = new DateTime(2026, 5, 6, 7, 8, 9);
            bio.SetDateTime(time);
            // The five-second window allows for time passing between the set and the get.
            Assert.InRange(bio.GetDateTime(), time, time.AddSeconds(5));
            Assert.Equal("BioStation Sim", bio.GetModel());
            Assert.Equal("1.5", bio.GetFirmwareVersion());
            Assert.Equal(5301u, bio.DeviceId);

            Assert.True(bio.WriteConfig(true, 5100));
            // The second write reads back what the first wrote and keeps its server port.
            Assert.True(bio.WriteConfig(false, 1471));
            var config = BioStationState.Load().IpConfig;
            Assert.Equal(new object[] { "127.0.0.1", false, 1471u, 5100u }, new object[] { config.IpAddress, config.UseServer, config.Port, config.ServerPort });
        }

        [Fact]
        public void AnAddressTheTerminalDoesNotAnswerLeavesItDisconnected()
        {
            var bio = Device(1471);
            Assert.False(bio.TestConnection(false, false, true));
            // With no connection the record cursor reports empty, while GetDateTime throws a plain
            // Exception.
            Assert.True(bio.IsEmpty());
            Assert.Throws<Exception>(() => bio.GetDateTime());
        }
    }
}
