/*
 * Runs the Elite and Shine types of Clock against an in-process HDLC clock server. Its shared
 * HdlcClockState supplies the serial, version and password the clock reports and records the
 * firmware it receives. Firmware images go into a Firmware folder under the start-up path, which
 * Dispose deletes after stopping the server. Each test writes both images, so the final assertion
 * shows which one that clock type picked.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HdlcClock;
using Xunit;

namespace ClockUpdater.Tests
{
    /// <summary>
    /// The program's Elite and Shine clocks against the HDLC clock stand-in on 127.0.0.1.
    /// </summary>
    public class HdlcClockUpdateTests : IDisposable
    {
        /// <summary>
        /// The tests expect GetSerial to report 700123 and CheckElitePass to accept 1234. The Elite
        /// test expects 700.bin to be sent for this serial.
        /// </summary>
        private readonly HdlcClockState _state = new HdlcClockState { FirmwareVersion = "2.14", SerialNumber = 700123, StzPassword = 1234 };
        private readonly HdlcClockServer _server;
        private readonly string _firmware = Path.Combine(Application.StartupPath, "Firmware");

        public HdlcClockUpdateTests()
        {
            // The server is built with port 0, and the tests connect to whatever _server.Port
            // reports rather than to a fixed number.
            _server = new HdlcClockServer(0, _state);
            _server.Start();
            Directory.CreateDirectory(_firmware);
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(_firmware, true);
        }

        private byte[] Image(string name, int seed)
        {
            // 600 bytes, each the byte cast of i * seed, so seeds 3 and 5 give different images;
            // at index 100, for example, seed 3 gives 300, which wraps to 44, and seed 5 gives
            // 500, which wraps to 244.
            var content = Enumerable.Range(0, 600).Select(i => (byte)(i * seed)).ToArray();
            File.WriteAllBytes(Path.Combine(_firmware, name), content);
            return content;
        }

        [Fact]
        public void EliteConnectsChecksItsPasswordAndTakesTheFirmwareForItsSerial()
        {
            _state.Model = "ST_Elite";
            var image = Image("700.bin", 3);
            Image("shin.bin", 5);
            var clock = new Clock("127.0.0.1", _server.Port, Models.ClockType.Elite, 1, "1234");

            Assert.True(clock.Connect());
            Assert.Equal("700123", clock.GetSerial());
            // The firmware string joins the state's version and serial.
            Assert.Equal("Ver 2.14;700123", clock.GetFirmwareVersion());
            Assert.True(clock.CheckElitePass("1234"));
            Assert.False(clock.CheckElitePass("4321"));

            string error;
            Assert.True(clock.Update(out error), error);
            // The server state must now hold exactly the bytes written to 700.bin, not those of
            // shin.bin.
            Assert.Equal(image, _state.Firmware);
            clock.Disconnect();
        }

        [Fact]
        public void ShineTakesTheShineFirmware()
        {
            _state.Model = "ST_Shine";
            Image("700.bin", 3);
            var image = Image("shin.bin", 5);
            var clock = new Clock("127.0.0.1", _server.Port, Models.ClockType.Shine);

            Assert.True(clock.Connect());
            Assert.Equal("700123", clock.GetSerial());
            string error;
            Assert.True(clock.Update(out error), error);
            Assert.Equal(image, _state.Firmware);
            clock.Disconnect();
        }
    }
}
