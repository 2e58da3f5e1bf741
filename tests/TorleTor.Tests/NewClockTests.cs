/*
 * Runs the library's example executable under mono, one process per job, against an HDLC clock
 * server and compares the text it prints and its exit code. Each test gets a fresh server whose
 * state holds two records, one user and the model, firmware and serial the jobs print; Dispose
 * stops it. Serial tests join a COM port to the server through SerialBridge. Two tests instead
 * drive NewClock over NewSerialConnection2 in the test process and read the server state directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HdlcClock;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>
    /// NewClock through the library's example, one process per job, against the HDLC clock
    /// stand-in: NewTcpipConnection receives on a Windows Forms timer, run by the example on a
    /// thread of its own.
    /// </summary>
    public class NewClockTests : IDisposable
    {
        /// <summary>
        /// Path from the test output directory to the example's Debug net48 build, which must be
        /// built before these tests run.
        /// </summary>
        private static readonly string Example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../examples/TorleTor.Example/bin/Debug/net48/TorleTor.Example.exe"));
        private readonly HdlcClockState _state = new HdlcClockState { Model = "ST_Elite", FirmwareVersion = "2.80", SerialNumber = 700123 };
        private readonly HdlcClockServer _server;

        public NewClockTests()
        {
            // Records 11 at 08:00 and 12 at 17:00 give the dump line "11@08:00 12@17:00".
            _state.Records.Add(new HdlcRecord { Id = 11, Time = new DateTime(2025, 3, 21, 8, 0, 0), IoFlags = 3, SourceFlags = 1 });
            _state.Records.Add(new HdlcRecord { Id = 12, Time = new DateTime(2025, 3, 21, 17, 0, 0), IoFlags = 2, SourceFlags = 1 });
            _state.Users.Add(new HdlcUser { Id = 101 });
            _server = new HdlcClockServer(0, _state);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// Passes kind, address and job as the example's arguments. Standard output is read to the
        /// end before WaitForExit, so a child blocked on a full pipe cannot hold up the wait.
        /// </summary>
        private static string Run(string address, string job, string kind = "newclock")
        {
            var start = new ProcessStartInfo("mono", $"\"{Example}\" {kind} {address} {job}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Environment.CurrentDirectory
            };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd().Trim();
                // A process still running after 60 seconds fails the test.
                Assert.True(process.WaitForExit(60000));
                // The example waits for its message loop after the disconnect: a receive that the
                // disconnect ends must not end the process meanwhile.
                Assert.Equal(output.StartsWith("error:") ? 1 : 0, process.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// Address in host:port form, the same form Run passes for network jobs.
        /// </summary>
        private string Clock => "127.0.0.1:" + _server.Port;

        [Fact]
        public void ANewClockReportsItselfAndHandsOutItsRecordsOnce()
        {
            Assert.Equal("700123", Run(Clock, "serial"));
            Assert.Equal("ST_Elite", Run(Clock, "model"));
            Assert.Equal("Ver 2.80", Run(Clock, "firmware"));
            // Reading records moves the server's read pointer to 2, so a second read gets none,
            // yet dump still prints both records.
            Assert.Equal("2 records", Run(Clock, "records").Split('\n')[0]);
            Assert.Equal(2, _state.ReadPointer);
            Assert.Equal("0 records", Run(Clock, "records"));
            Assert.Equal("11@08:00 12@17:00, bad 0", Run(Clock, "dump"));
        }

        [Fact]
        public void ANewClockKeepsItsTimeParametersUsersValidCardsAndFirmware()
        {
            // The job prints the time it set, which must lie within a minute of now.
            var time = DateTime.Parse(Run(Clock, "setdatetime"));
            Assert.InRange(time, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.Equal("True True, True 3", Run(Clock, "parameters"));
            Assert.Equal("101", Run(Clock, "users"));
            Assert.Equal("True", Run(Clock, "validcards"));
            Assert.Equal(new[] { "00001234", "00005678" }, _state.ValidCards);
            // 700 bytes whose values wrap through the byte cast: index 256 is stored as 0, and so
            // on.
            var image = Enumerable.Range(0, 700).Select(i => (byte)i).ToArray();
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, image);
            Assert.Equal("True 3", Run(Clock, "program:" + file));
            Assert.Equal(image, _state.Firmware);
            File.Delete(file);
        }

        [Fact]
        public void ANewClockOnASerialLineReadsLikeOneOnTheNetwork()
        {
            using (var bridge = new SerialBridge())
            {
                bridge.Join(23, _server.Port);
                Assert.Equal("700123", Run("COM23", "serial"));
                Assert.Equal("2 records", Run("COM23", "records").Split('\n')[0]);
                Assert.Equal("11@08:00 12@17:00, bad 0", Run("COM23", "dump"));
            }
        }

        [Fact]
        public void TwoNewClocksShareASerialPortAndTheOneLeftKeepsIt()
        {
            using (var bridge = new SerialBridge())
            {
                bridge.Join(25, _server.Port);
                // Both connections open COM25 with the same settings; closing the first clock must
                // leave the second connected and able to read the serial.
                var first = new NewSerialConnection2(25, 57600, System.IO.Ports.Parity.None, 5000, 5000);
                var second = new NewSerialConnection2(25, 57600, System.IO.Ports.Parity.None, 5000, 5000);
                var clock = new NewClock(first, ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
                var other = new NewClock(second, ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
                clock.Connect();
                other.Connect();
                clock.Disconnect();
                Assert.True(second.Connected);
                Assert.Equal("700123", other.GetSerial());
                other.Disconnect();
            }
        }

        [Fact]
        public void ANewClockSendsTenDigitCardsThatRunOnFromOneChunkIntoTheNext()
        {
            // Thirty ten-digit cards, 1234567801 through 1234567830.
            var cards = Enumerable.Range(1, 30).Select(i => (1234567800L + i).ToString()).ToList();
            using (var bridge = new SerialBridge())
            {
                bridge.Join(26, _server.Port);
                var clock = new NewClock(new NewSerialConnection2(26, 57600, System.IO.Ports.Parity.None, 5000, 5000), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
                clock.Connect();
                Assert.True(clock.SendValidCards(cards.ToList()));
                // The list ends with a SUB byte that no answer follows.
                for (var wait = 0; wait < 50 && _state.ValidCards.Count == 0; wait++)
                    System.Threading.Thread.Sleep(100);
                // Disconnect comes only after up to 50 polls of 100 ms, waiting for the server to
                // hold the cards.
                clock.Disconnect();
            }
            // The cards must arrive complete and in the order they were sent.
            Assert.Equal(cards, _state.ValidCards);
        }

        [Fact]
        public void ANewClocksZkModuleOnASerialLineKeepsTemplatesAndHandsTheLineBackToTheClock()
        {
            // With the finger module set to Zk, the sensor jobs of the newclock-zk kind enroll,
            // list and delete templates. A plain serial read afterwards shows the line is usable
            // again.
            _state.FingerModule.Type = "Zk";
            using (var bridge = new SerialBridge())
            {
                bridge.Join(24, _server.Port);
                Assert.Equal("Success", Run("COM24", "sensor-enroll", "newclock-zk"));
                Assert.Equal("21:1", Run("COM24", "sensor-users", "newclock-zk"));
                Assert.Equal("Success", Run("COM24", "sensor-delete", "newclock-zk"));
                Assert.Empty(_state.FingerModule.Users);
                Assert.Equal("700123", Run("COM24", "serial", "newclock-zk"));
            }
        }

        [Fact]
        public void NoDeviceOnThePortIsReported()
        {
            // Nothing listens on port 1: the test job prints False with exit code 0, while serial
            // prints the error and, by Run's check, exits with 1.
            Assert.Equal("False", Run("127.0.0.1:1", "test"));
            Assert.Equal("error: Connection refused", Run("127.0.0.1:1", "serial"));
        }
    }
}
