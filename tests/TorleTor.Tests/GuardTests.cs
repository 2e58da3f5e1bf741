/*
 * Drives GuardE2 through a serial port that SerialBridge joins to an in-process guard server. Each
 * test gets fresh state with three events on one day. The first two have tags. The third has Type
 * 0 and no tag, and Dump sorts it into the bad list. The tests cover reading and dumping events,
 * E3 fingerprint handling, installing a firmware image, and a port where nothing answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Guard;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>GuardE2 on a serial port that socat joins to the guard stand-in.</summary>
    public class GuardTests : IDisposable
    {
        /// <summary>
        /// Dispose tears down the bridge after the server is stopped.
        /// </summary>
        private readonly SerialBridge _bridge = new SerialBridge();
        private readonly GuardState _state = new GuardState();
        private readonly GuardServer _guard;

        public GuardTests()
        {
            var day = new DateTime(2025, 3, 21);
            _state.Events.Add(new GuardEvent { Time = day.AddHours(8), Tag = "0A1B2C" });
            _state.Events.Add(new GuardEvent { Time = day.AddHours(9.5), Tag = "0D0E0F" });
            // This event has Type 0 and no tag. GetRecord still returns it, but Dump puts it into
            // the bad list instead of the records.
            _state.Events.Add(new GuardEvent { Time = day.AddHours(11), Type = 0 });
            _guard = new GuardServer(0, _state);
            _guard.Start();
            // Joins serial port 5 to the server's port. GuardE2(5) and GuardE2("COM5") both open
            // this port.
            _bridge.Join(5, _guard.Port);
        }

        public void Dispose()
        {
            _guard.Stop();
            _bridge.Dispose();
        }

        [Fact]
        public void AGuardHandsOutItsEventsOnceAndDumpsAndCountsThemByDate()
        {
            var guard = new GuardE2(5);
            Assert.True(guard.Connect());
            Assert.Equal(12345, guard.GetSerialNumber());
            Assert.Equal("ST-GUARD E2", guard.GetModel());
            Assert.True(guard.SetDateTime(new DateTime(2025, 6, 1, 10, 0, 0)));
            // The five-second allowance covers the time between setting the clock and reading it
            // back.
            Assert.InRange(guard.GetDateTime(), new DateTime(2025, 6, 1, 10, 0, 0), new DateTime(2025, 6, 1, 10, 0, 5));

            var times = new List<DateTime>();
            // GetRecord returns null once every event has been read, and NextRecord advances after
            // each record. All three times come back, including the tagless event's.
            for (Record record; (record = guard.GetRecord()) != null; guard.NextRecord())
                times.Add(record.DateTime);
            Assert.Equal(_state.Events.Select(e => e.Time), times);
            Assert.Null(guard.GetRecord());
            // Reading every record leaves no event unread.
            Assert.Equal(0, guard.GetUnReadEventCount());

            var day = new DateTime(2025, 3, 21);
            // Events sit at 8:00, 9:30 and 11:00. 9:00 gives 1, and counting from 9:00 to the next
            // day gives 2 (9:30 and 11:00).
            Assert.Equal(1, guard.SearchEvent(day.AddHours(9)));
            Assert.Equal(2, guard.GetEventCount(day.AddHours(9), day.AddDays(1)));
            List<byte[]> bad;
            List<Record> records;
            // The range 0:00 to 12:00 covers all three events. The two tagged ones come back as
            // records, and the third comes back as the single bad entry.
            Assert.True(guard.Dump(day, day.AddHours(12), out bad, out records));
            Assert.Equal(new[] { day.AddHours(8), day.AddHours(9.5) }, records.Select(r => r.DateTime));
            Assert.Single(bad);
            int events;
            Assert.True(guard.DumpAsync(day, day.AddHours(12), out bad, out records, out events));
            Assert.Equal(2, records.Count);
            Assert.True(guard.EraseEventsAndReset());
            Assert.Empty(_state.Events);
            guard.Disconnect();
            Assert.False(guard.Connected);
        }

        [Fact]
        public void AnE3GuardEnrollsIdentifiesAndDeletesFingersAndKeepsItsSettings()
        {
            // Scans use these fingers in order. Thumb enrolls as id 1. Thumb again gives
            // FingerExists. Index enrolls under duress. Thumb then identifies as 1, index
            // identifies as under duress, and a sixth scan finds no finger.
            _state.Presented.AddRange(new[] { "thumb", "thumb", "index", "thumb", "index" });
            // The E3 flag and the detection duration are set before Connect, through the same
            // class that serves E2.
            var guard = new GuardE2("COM5") { IsGuardE3 = true, GuardE3FingerDetectionDurationBySecond = 200 };
            Assert.True(guard.Connect());
            int id;
            Assert.Equal(HdlcGaudE3Results.Success, guard.EnrollByScan(false, out id));
            Assert.Equal(1, id);
            Assert.Equal(HdlcGaudE3Results.FingerExists, guard.EnrollByScan(false, out id));
            Assert.Equal(HdlcGaudE3Results.Success, guard.EnrollByScan(true, out id));
            // After the duress enrollment, the first byte of the duress map reads 0x04.
            Assert.Equal(0x04, guard.GetUnderDuressFingerMap()[0]);
            Assert.Equal(HdlcGaudE3Results.Success, guard.GetFingerPrintId(out id));
            Assert.Equal(1, id);
            Assert.Equal(HdlcGaudE3Results.FingerIsInUnderDuress, guard.GetFingerPrintId(out id));
            Assert.Equal(HdlcGaudE3Results.NoFinger, guard.GetFingerPrintId(out id));
            // Id 7 was never enrolled.
            Assert.Equal(HdlcGaudE3Results.UnregisteredUser, guard.DeleteFingerPrintById(7));
            Assert.Equal(HdlcGaudE3Results.Success, guard.DeleteFingerPrintById(1));
            // This removes the finger that is still left, the one enrolled under duress.
            Assert.Equal(HdlcGaudE3Results.Success, guard.DeleteAllFingerPrints(true));
            Assert.Empty(_state.Fingers);

            Assert.Equal(80, guard.GetBatteryPercentage());
            // SetGuardID returns 12345, the same value GetSerialNumber returns.
            Assert.Equal(12345, guard.SetGuardID(2));
            Assert.Equal("2", guard.GetGuardID());
            Assert.True(guard.SetLongRangeStatus(true));
            Assert.Equal("1", guard.GetLongRangeStatus());
            guard.Disconnect();
            // A GuardE2 that has not connected throws instead of returning a value.
            Assert.Throws<InvalidRecordException>(() => new GuardE2(5).GetBatteryPercentage());
        }

        [Fact]
        public void TheBootloaderTakesAnImageWithAValidHeaderWholeAndABadOneIsNotSent()
        {
            // The payload is 3000 bytes.
            var data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            // A reflected CRC-16 with polynomial 0xA001, starting at 0xFFFF (the Modbus variant),
            // computed over the payload only and not the header.
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            // The header is ASCII text that ends in the CRC in decimal, padded with '*' to 256
            // bytes. It is placed ahead of the payload.
            var header = System.Text.Encoding.ASCII.GetBytes(("Dorvinex-ST-1-GUARDE2-" + crc).PadRight(256, '*'));
            File.WriteAllBytes("good.bin", header.Concat(data).ToArray());
            // The payload is changed only after the header is built, so the CRC in bad.bin's
            // header no longer matches its payload.
            data[0]++;
            File.WriteAllBytes("bad.bin", header.Concat(data).ToArray());

            Assert.Throws<InvalidDataException>(() => new GuardE2(5).InstallApplication("bad.bin"));
            // The bad image is rejected before anything reaches the server.
            Assert.Null(_state.Firmware);
            Assert.True(new GuardE2(5).InstallApplication("good.bin"));
            // Restores the original payload to compare it with what the server received: the
            // payload without the 256-byte header.
            data[0]--;
            Assert.Equal(data, _state.Firmware);
            // After the install, the server is neither in boot mode nor locked.
            Assert.False(_state.BootMode);
            Assert.False(_state.Locked);
        }

        [Fact]
        public void AGuardThatDoesNotAnswerIsNotConnected()
        {
            // Port 9 is joined to nothing, so no reply ever comes.
            _bridge.Join(9, null);
            // With retryCountConnect set to 1, Connect makes one attempt before it throws.
            var guard = new GuardE2(9, retryCountConnect: 1);
            Assert.Throws<InvalidRecordException>(() => guard.Connect());
            Assert.False(guard.Connected);
        }
    }
}
