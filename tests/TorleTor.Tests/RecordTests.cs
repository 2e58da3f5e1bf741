/*
 * Unit tests that feed hand-built strings and bytes to the record parsers, the packet decoders and
 * SydeRaRecord's equality, with no server involved.
 */
using System;
using System.Globalization;
using System.Linq;
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    /// <summary>The record parsers and packet decoding that the device jobs hand their replies to.</summary>
    public class RecordTests
    {
        /// <summary>
        /// Wraps a body as three 0x01 characters, the body, one character holding the XOR of all
        /// body characters, and a trailing "B"; for body "ab" the check is 0x61 ^ 0x62 = 0x03.
        /// </summary>
        private static string Framed(string body)
        {
            return "\u0001\u0001\u0001" + body + (char)body.Aggregate(0, (check, c) => check ^ c) + "B";
        }

        [Fact]
        public void ALongClockRecordTakesItsTwoDigitYearInTheClocksCentury()
        {
            // Date field 03210830 is month 03, day 21, 08:30. Year "05" is read in the Persian
            // century of 2026-12-13, which falls in 1405, so it becomes 1405.
            var record = ClockRecord.Parse(Framed("0000001234" + "05" + "03210830" + "00" + "03" + "A" + "0000000000"),
                new DateTime(2026, 12, 13), DateType.Persian, false);
            Assert.Equal(new PersianCalendar().ToDateTime(1405, 3, 21, 8, 30, 0, 0), record.DateTime);
        }

        [Fact]
        public void AFaceRecordWritesItsTypesInHexAndItsTimeOnTheTwentyFourHourClock()
        {
            // A mission record with absence type 1 is expected to give RecType1 "12", and 17:30
            // appears as 1730 in the raw data.
            var record = new FaceIdRecord { ID = 7, DateTime = new DateTime(2026, 3, 21, 17, 30, 0), IsMission = true, AbsenceType = 1 };
            record.UpdateRecTypesAndRawData(false);
            Assert.Equal("12", record.RecType1);
            Assert.Contains("03211730", record.RawData);
        }

        [Fact]
        public void MalformedRecordsAndPacketsAreRefused()
        {
            AccessControlRecord access;
            Assert.False(AccessControlRecord.TryParse("12345", out access));
            ParkometerChargeRecord charge;
            Assert.False(ParkometerChargeRecord.TryParse("D:", out charge));
            Assert.Empty(PCCheckRecord.Parse(1, "\u001bP\r", DateTime.Now, DateType.Christian));
            // Data 0x61 with the frame's 0x01 does not check to zero.
            var packet = new byte[] { 0x01, 0x01, 0x01, 0x61, 0xB4 };
            Assert.False(new RS485_AccessControl().DecodePacket(ref packet));
            // Three 0x01 characters and one data character, with no check character or trailing B
            // as Framed would add, yield an empty string.
            Assert.Equal(string.Empty, new RS485().GetPacketData("\u0001\u0001\u0001a"));
        }

        [Fact]
        public void SydeRaRecordsEqualButForTheirHitDateHashAlike()
        {
            // The two records differ only in HitDate, by five minutes; finding the second in a set
            // holding the first shows that Equals and GetHashCode both ignore HitDate.
            var first = new SydeRaRecord { ID = 0xA1B2C3D4, CardType = SydeRaCardType.CityWay, Credit = 300, HitDate = new DateTime(2026, 3, 21, 9, 0, 0) };
            var second = new SydeRaRecord { ID = 0xA1B2C3D4, CardType = SydeRaCardType.CityWay, Credit = 300, HitDate = new DateTime(2026, 3, 21, 9, 5, 0) };
            Assert.Contains(second, new System.Collections.Generic.HashSet<SydeRaRecord> { first });
        }
    }
}
