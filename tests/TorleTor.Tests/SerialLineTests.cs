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
    /// Clock over a serial line and over a modem: socat joins the COM name the connection builds to
    /// the HDLC clock stand-in or to the modem stand-in.
    /// </summary>
    public class SerialLineTests : IDisposable
    {
        /// <summary>
        /// As a field initializer this runs before the constructor body, so the COM links are made
        /// in the bridge folder, which is the working directory for the whole test.
        /// </summary>
        private readonly SerialBridge _bridge = new SerialBridge();
        private readonly HdlcClockServer _clock;

        public SerialLineTests()
        {
            var state = new HdlcClockState { Model = "ST_Elite", FirmwareVersion = "2.80", SerialNumber = 700123 };
            state.Records.Add(new HdlcRecord { Id = 11, Time = new DateTime(2025, 3, 21, 8, 0, 0), IoFlags = 3, SourceFlags = 1 });
            state.Records.Add(new HdlcRecord { Id = 12, Time = new DateTime(2025, 3, 21, 17, 0, 0), IoFlags = 2, SourceFlags = 1 });
            // Port 0 is passed here, and the tests read the port back from Port rather than
            // assuming one.
            _clock = new HdlcClockServer(0, state);
            _clock.Start();
        }

        public void Dispose()
        {
            _clock.Stop();
            _bridge.Dispose();
        }

        private static List<long> Records(Clock clock)
        {
            var ids = new List<long>();
            // IsEmpty is checked before each read, so a clock with no records yields an empty
            // list.
            for (; !clock.IsEmpty(); clock.NextRecord())
                ids.Add(clock.GetRecord().ID);
            return ids;
        }

        [Fact]
        public void AClockOnASerialLineReadsLikeOneOnTheNetwork()
        {
            _bridge.Join(21, _clock.Port);
            var clock = new Clock(new SerialConnection(21, 57600, Parity.None, 5000, 5000), ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
            Assert.Equal("700123", clock.GetSerial());
            Assert.Equal("ST_Elite", clock.GetModel());
            // These are the two records seeded in the constructor, in the order they were added.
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
                _bridge.Join(22, modem.Port);
                // The link is not expected to be up before the first read; Connected is checked
                // only after GetSerial.
                var line = new ModemConnection(22, 9600, Parity.None, 10000, 5000) { TelephoneNumber = "5551234", WithOldInitialize = true };
                var clock = new Clock(line, ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
                Assert.Equal("700123", clock.GetSerial());
                Assert.True(line.Connected);
                clock.Disconnect();
                Assert.False(line.Connected);

                // The newer dial sequence stops waiting at the CONNECT line.
                var timer = Stopwatch.StartNew();
                var dialled = new Clock(new ModemConnection(22, 9600, Parity.None, 10000, 5000) { TelephoneNumber = "5551234" }, ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
                Assert.Equal("700123", dialled.GetSerial());
                // This is only a loose upper bound on the dial and the read.
                Assert.InRange(timer.Elapsed.TotalSeconds, 0, 30);
                dialled.Disconnect();

                var wrong = new Clock(new ModemConnection(22, 9600, Parity.None, 10000, 5000) { TelephoneNumber = "5559999" }, ProtocolType.Hdlc, 1, 2, EncryptionMode.None, ProtocolType.Hdlc);
                // Building the Clock does not fail for an unknown number; the failure comes at the
                // first read.
                Assert.Equal("No Carrier", Assert.Throws<ModemException>(() => wrong.GetSerial()).Message);
            }
            finally
            {
                modem.Stop();
            }
        }
    }
}
