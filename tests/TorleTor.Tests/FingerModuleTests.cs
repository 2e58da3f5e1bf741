/*
 * Runs a clock's fingerprint-module commands against an in-process HDLC clock server and checks
 * both the returned results and the server's state afterwards. xUnit builds a new instance for
 * each test, so each test gets a fresh state and server, and Dispose stops that server. A test
 * first sets the module type and queues the templates to be scanned in the shared state. It then
 * drives the clock and reads the same state back to see what the module kept.
 */
using System;
using System.Linq;
using HdlcClock;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>
    /// The clock's fingerprint module, reached through Clock.ConnectToSensor (or, for the Fuge
    /// module, the switch alone) against the HDLC clock stand-in's simulated module.
    /// </summary>
    public class FingerModuleTests : IDisposable
    {
        /// <summary>
        /// The test and the server share this one object: tests write to it before calls and read
        /// it back after them.
        /// </summary>
        private readonly HdlcClockState _state = new HdlcClockState { Model = "ST_Elite", FirmwareVersion = "2.80", SerialNumber = 700123 };
        private readonly HdlcClockServer _server;

        public FingerModuleTests()
        {
            // Port 0 is passed here, and Connection reads the port actually in use from
            // _server.Port.
            _server = new HdlcClockServer(0, _state);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private TCPIPConnection Connection()
        {
            return new TCPIPConnection("127.0.0.1", _server.Port, 3000, 3000);
        }

        private static byte[] Template(int user)
        {
            // Builds TemplateSize bytes where byte i is i*7+user, wrapping at 256. For user 12
            // this gives 12, 19, 26, and so on. Different users therefore get different templates,
            // so Identify can tell user 12 from user 99.
            return Enumerable.Range(0, Sensor.TemplateSize).Select(i => (byte)(i * 7 + user)).ToArray();
        }

        [Theory]
        [InlineData("Suprema", ProtocolType.Suprema)]
        [InlineData("Zk", ProtocolType.Zk)]
        [InlineData("SilkId", ProtocolType.SilkId)]
        public void EnrollsListsReadsIdentifiesAndDeletesThroughTheClock(string type, ProtocolType protocol)
        {
            // The type string picks which module the server simulates, and it has to match the
            // sensor protocol passed to the Clock below.
            _state.FingerModule.Type = type;
            // Put on the sensor in turn: user 12 to enroll, user 12 to identify, a finger nobody enrolled.
            _state.FingerModule.Presented.AddRange(new[] { Template(12), Template(12), Template(99) });
            // The clock itself speaks HDLC; the last argument picks the protocol for the
            // fingerprint sensor behind it.
            var clock = new Clock(Connection(), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, protocol);
            Assert.True(clock.ConnectToSensor());
            var sensor = clock.Sensor;

            Assert.Equal(ScanState.Success, sensor.EnrollByTemplate(11, Template(11), EnrollOptions.Add_New).ScanState);
            // EnrollByScan takes the first queued template, user 12's, so the two Identify calls
            // below get the second and third.
            Assert.Equal(ScanState.Success, sensor.EnrollByScan(12, EnrollOptions.Add_New).ScanState);
            Assert.Equal(new[] { 11, 12 }, sensor.GetUserIDList().Select(u => u.UserId));
            Assert.Equal(1, sensor.GetUserTemplatesCount(12));
            Assert.Equal(Template(11), sensor.GetUserTemplate(11, 0));

            var identified = sensor.Identify();
            Assert.Equal(ScanState.Success, identified.ScanState);
            // Suprema returns the matched user in ID, while the other two protocols return it in
            // Param.
            Assert.Equal(12, protocol == ProtocolType.Suprema ? identified.ID : identified.Param);
            // The third queued template, user 99's, was never enrolled.
            Assert.Equal(ScanState.Not_Found, sensor.Identify().ScanState);

            Assert.Equal(ScanState.Success, sensor.DeleteByID(11).ScanState);
            Assert.Equal(new[] { 12 }, sensor.GetUserIDList().Select(u => u.UserId));
            Assert.True(sensor.SetBaudRate(115200));
            Assert.True(clock.DisconnectFromSensor());
            // After 11 is deleted, only user 12 is left. For Suprema the server holds that id as
            // 0x12; for the others it holds it as 12.
            Assert.Equal(new uint[] { protocol == ProtocolType.Suprema ? 0x12u : 12u }, _state.FingerModule.Users.Select(u => u.Id));
        }

        [Fact]
        public void TheEliteFClocksFugeModuleKeepsAndDeletesTemplates()
        {
            _state.Model = "ST_EliteF";
            _state.FingerModule.Type = "Fuge";
            // The Fuge sensor is reached through an StEliteClock and the PC/mainboard switch, not
            // through ConnectToSensor.
            var clock = new StEliteClock(Connection(), ProtocolType.Hdlc, 2, ProtocolType.Fuge, string.Empty);
            Assert.Equal("ST_EliteF", clock.GetModel());
            // These are the clock's own users, a list separate from the fingerprint module's
            // users.
            _state.Users.AddRange(new[] { new HdlcUser { Id = 3051 }, new HdlcUser { Id = 77000123 } });
            Assert.Equal(new long[] { 3051, 77000123 }, clock.GetUserList());
            Assert.IsType<FugeSensor>(clock.Sensor);
            // The module is switched to the PC before any sensor command and switched back at the
            // end.
            Assert.True(clock.SwitchFPMBetweenMainboardAndPC(true));
            // For a Fuge module, enrolling reports Data_Ok rather than Success.
            Assert.Equal(ScanState.Data_Ok, clock.Sensor.EnrollByTemplate(1, Template(1), EnrollOptions.Add_New).ScanState);
            Assert.Equal(ScanState.Data_Ok, clock.Sensor.EnrollByTemplate(2, Template(2), EnrollOptions.Add_New).ScanState);
            Assert.Equal(Template(2), clock.Sensor.GetUserTemplate(2, 0));
            Assert.Equal(ScanState.Success, clock.Sensor.DeleteByID(1).ScanState);
            // Deleting an id a second time gives Scan_Fail.
            Assert.Equal(ScanState.Scan_Fail, clock.Sensor.DeleteByID(1).ScanState);
            Assert.Equal(ScanState.Scan_Success, clock.Sensor.DeleteAllTemplates().ScanState);
            Assert.True(clock.SwitchFPMBetweenMainboardAndPC(false));
            Assert.Empty(_state.FingerModule.Users);
        }
    }
}
