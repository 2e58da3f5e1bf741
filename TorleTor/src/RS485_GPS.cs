/*
 * Encodes and checks packets in a 6-bit serial format. EncodePacket puts two address bytes derived
 * from Owner.Adress16 before the command bytes made by MultiCmd and ends with MultiCheckSum.
 * DecodePacket verifies an XOR checksum while rewriting the data bytes in place.
 */
namespace TorleTor
{
    public class RS485_GPS : RS485
    {
        public override byte[] EncodePacket(string command)
        {
            byte[] datagramIn = new byte[command.Length + 3];
            // The first byte holds the upper six bits and the second the lower six bits plus 0x40:
            // Adress16 = 100 gives 0x01 and 0x64.
            datagramIn[0] = (byte)((Owner.Adress16 >> 6 & 0x3f));
            datagramIn[1] = (byte)((Owner.Adress16 & 0x3f) + 0x40);
            for (int i = 0; i < command.Length; i++)
            {
                datagramIn[i + 2] = MultiCmd(command.Substring(i, 1));
            }
            datagramIn[command.Length + 2] = MultiCheckSum(datagramIn);
            return datagramIn;
        }

        /// <summary>
        /// A byte with both top bits set ends the data and holds the checksum: the XOR of all
        /// earlier raw bytes, cut to six bits, with 0xC0 added. Example: 0x41 0x82 need the end
        /// byte 0xC3 and are rewritten to 0x01 0x22. Bytes are rewritten even when the packet is
        /// then rejected.
        /// </summary>
        public override bool DecodePacket(ref byte[] buffer)
        {
            byte byteGetOut = 0;
            int i = 0;
            for (; i < buffer.Length; i++)
            {
                if ((buffer[i] & 0xC0) == 0xC0)
                {
                    break;
                }

                byteGetOut ^= buffer[i];
                if ((buffer[i] & 0x80) == 0x80)
                {
                    buffer[i] = (byte)((buffer[i] & 0x3F) + 0x20);
                }
                else
                    if (((buffer[i] & 0xC0) == 0x00) || ((buffer[i] & 0x40) == 0x40))
                    {
                        buffer[i] = (byte)(buffer[i] & 0x3F);
                    }
            }

            byteGetOut = (byte)((byteGetOut & 0x3F) | 0xC0);
            // With no end byte in the buffer, i equals Length and the packet is rejected.
            if (i < buffer.Length && byteGetOut == (buffer[i])) return true;
            else return false;
        }
    }
}
