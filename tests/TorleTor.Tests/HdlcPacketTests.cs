/*
 * Checks HdlcPacket against one hand-built frame in both directions, then checks that a corrupted
 * checksum is rejected by TryParse and by Parse.
 */
using TorleTor;
using Xunit;

namespace TorleTor.Tests
{
    public class HdlcPacketTests
    {
        // Header 01 02 00 03 00, data 51 7E 05, CRC-16 0x7556 low byte first; the 0x7E inside the
        // data is escaped as 7D 5E.
        private static readonly byte[] Frame =
            { 0x7E, 0x01, 0x02, 0x00, 0x03, 0x00, 0x51, 0x7D, 0x5E, 0x05, 0x56, 0x75, 0x7E };

        [Fact]
        public void EncodesAndDecodesAKnownFrame()
        {
            // The constructor's 1 and 2 are the source and destination addresses, as the parse
            // assertions confirm.
            Assert.Equal(Frame, new HdlcPacket(new byte[] { 0x51, 0x7E, 0x05 }, 1, 2).GetHdlcBytes());

            var packet = HdlcPacket.Parse(Frame, 0, Frame.Length);
            Assert.Equal(new byte[] { 0x51, 0x7E, 0x05 }, packet.GetData());
            Assert.Equal(1, packet.SourceAddress);
            Assert.Equal(2, packet.DestinationAddress);
            Assert.False(packet.Session);
        }

        [Fact]
        public void RejectsABadChecksum()
        {
            var bad = (byte[])Frame.Clone();
            // Byte 10 is the checksum's low byte (0x56). Flipping one bit there makes the checksum
            // wrong and leaves the header and data as they were.
            bad[10] ^= 0x01;
            HdlcPacket result;
            Assert.False(HdlcPacket.TryParse(bad, 0, bad.Length, out result));
            Assert.Throws<InvalidDataInRecordException>(() => HdlcPacket.Parse(bad, 0, bad.Length));
        }
    }
}
