using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using HdlcClock;
using Modem;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>
    /// Clock over a serial line and over a modem: socat joins the COM name the connection builds,
    /// in a folder of the test's own that is the working directory meanwhile, to the HDLC clock
    /// stand-in or to the modem stand-in. tests/run preloads the library that lets Mono open a pty.
    /// </summary>
    public class SerialLineTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "serial-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly List<Process> _bridges = new List<Process>();
        private readonly HdlcClockServer _clock;

        public SerialLineTests()
        {
            Directory.CreateDirectory(_folder);
            Environment.CurrentDirectory = _folder;
            var state = new HdlcClockState { Model = "ST_Elite", FirmwareVersion = "2.80", SerialNumber = 700123 };
            state.Records.Add(new HdlcRecord { Id = 11, Time = new DateTime(2025, 3, 21, 8, 0, 0), IoFlags = 3, SourceFlags = 1 });
            state.Records.Add(new HdlcRecord { Id = 12, Time = new DateTime(2025, 3, 21, 17, 0, 0), IoFlags = 2, SourceFlags = 1 });
            _clock = new HdlcClockServer(0, state);
            _clock.Start();
        }

        public void Dispose()
        {
            _bridges.ForEach(b => { if (!b.HasExited) b.Kill(); });
            _clock.Stop();
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(_folder, true);
        }

        /// <summary>Joins COM{number} in the test's folder to a TCP port on this machine.</summary>
        private void Bridge(int number, int port)
        {
            _bridges.Add(Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link=COM{number} tcp:127.0.0.1:{port}") { WorkingDirectory = _folder, UseShellExecute = false }));
            for (var wait = 0; wait < 50 && !File.Exists(Path.Combine(_folder, "COM" + number)); wait++)
                Thread.Sleep(100);
            // socat links the name before it has set up the pty and its other end: what is written
            // meanwhile can be flushed.
            Thread.Sleep(500);
        }

        private static List<long> Records(Clock clock)
        {
            var ids = new List<long>();
            for (; !clock.IsEmpty(); clock.NextRecord())
                ids.Add(clock.GetRecord().ID);
            return ids;
        }

        [Fact]
        public void AClockOnASerialLineReadsLikeOneOnTheNetwork()
        {
            Bridge(21, _clock.Port);
            var clock = new Clock(new SerialConnection(21, 57600, Parity.None, 5000, 5000), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
            Assert.Equal("700123", clock.GetSerial());
            Assert.Equal("ST_Elite", clock.GetModel());
            Assert.Equal(new long[] { 11, 12 }, Records(clock));
            clock.Disconnect();
        }

        [Fact]
        public void AModemDialsTheClockAndHangsUpAndAnUnknownNumberFails()
        {
            var modem = new ModemServer(0, new ModemState { Lines = { new ModemLine { Number = "5551234", Port = _clock.Port } } });
            modem.Start();
            try
            {
                Bridge(22, modem.Port);
                var line = new ModemConnection(22, 9600, Parity.None, 10000, 5000) { TelephoneNumber = "5551234", WithOldInitialize = true };
                var clock = new Clock(line, ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
                Assert.Equal("700123", clock.GetSerial());
                Assert.True(line.Connected);
                clock.Disconnect();
                Assert.False(line.Connected);

                var wrong = new Clock(new ModemConnection(22, 9600, Parity.None, 10000, 5000) { TelephoneNumber = "5559999" }, ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
                Assert.Equal("No Carrier", Assert.Throws<ModemException>(() => wrong.GetSerial()).Message);
            }
            finally
            {
                modem.Stop();
            }
        }
    }
}
