/*
 * Frames hex-string commands into byte packets and checks received packets with an 8-bit additive
 * checksum. EncodePacket writes a fixed start byte, ten command bytes, the sum of bytes 0–10 at
 * byte 11 and a fixed end byte at 12, then appends any further command bytes. DecodePacket
 * recomputes that sum.
 */
using System;

namespace TorleTor
{
    public class ProtocolSuprema : Protocol
    {
        /// <summary>
        /// Only length and checksum are tested. Byte addition wraps at 256, so bytes summing to
        /// 0x1F3 must carry 0xF3.
        /// </summary>
        public override bool DecodePacket(ref byte[] buffer)
        {

            if (buffer.Length < 13) return false;

            {
                byte result = 0;
                for (int i = 0; i < 11; i++)
                {
                    result =(byte)((byte)result + (byte)buffer[i]);
                }
                if (result % 0x100 != buffer[11])
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// The command needs at least 20 hex digits, or Substring throws. Length/2+3 gives 13 bytes
        /// for 20 digits, while 24 digits give 15 bytes, with the extra two at index 13 and 14,
        /// after the end byte.
        /// </summary>
        public override byte[] EncodePacket(string command)
        {
           var packet = new byte[command.Length / 2 + 3];
		   packet[0] = 0x40;
           packet[1] = Convert.ToByte(command.Substring(0, 2),16);
           packet[2] = Convert.ToByte(command.Substring(2, 2), 16);
           packet[3] = Convert.ToByte(command.Substring(4, 2), 16);
           packet[4] = Convert.ToByte(command.Substring(6, 2), 16);
           packet[5] = Convert.ToByte(command.Substring(8, 2), 16);
           packet[6] = Convert.ToByte(command.Substring(10, 2), 16);
           packet[7] = Convert.ToByte(command.Substring(12, 2), 16);
           packet[8] = Convert.ToByte(command.Substring(14, 2), 16);
           packet[9] = Convert.ToByte(command.Substring(16, 2), 16);
           packet[10] = Convert.ToByte(command.Substring(18, 2), 16);

           byte check = 0;
           for (int i = 0; i < 13 - 2; i++)
           {
               check = (byte)(check + packet[i]);
           }
           check = Convert.ToByte(check % 0x100);
           packet[11] = check;
           packet[12] = 0x0A;

           if (command.Length > 20)
           {
               int j = 13;
               for (int i = 20; i < command.Length; i += 2)
               {
                   packet[j++] = Convert.ToByte(command.Substring(i, 2), 16);
               }
           }

          return packet;
        }
    }
}
