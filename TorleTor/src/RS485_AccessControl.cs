/*
 * Variant of the addressed bus framing that splits the address across the two header bytes and
 * appends no '^' to commands. Replies that start with three 0x01 bytes and contain a 0xB4 marker
 * are checked and unpacked in place into plain data bytes.
 */
using System;
using System.Collections.Generic;

namespace TorleTor
{
    public class RS485_AccessControl : RS485
    {
        public RS485_AccessControl() : base(1) { }
        public RS485_AccessControl(int trtNumber) : base(trtNumber) { }

        public override byte[] EncodePacket(string command)
        {
            var encodedCommand = new byte[command.Length + 3 + (command.Length > 1 ? 0 : 0)];
            // The low four address bits go in byte 0, and the remaining bits with 0x40 go in byte
            // 1. For example, address 0x23 gives 0x03 and 0x42.
            encodedCommand[0] = (byte)(0x0F & Address);
            encodedCommand[1] = (byte)(0x40 | (Address >> 4));
            for (int i = 0; i < command.Length; i++)
                encodedCommand[i + 2] = MultiCmd(command.Substring(i, 1));

            encodedCommand[command.Length + 2] = MultiCheckSum(encodedCommand);
            return encodedCommand;
        }

        /// <summary>
        /// Only buffers starting with 0x01 0x01 0x01 and containing 0xB4 are changed. The data is
        /// the bytes between the header and the last 0xB4.
        /// </summary>
        public override bool DecodePacket(ref byte[] buffer)
        {
            byte checkSum = 0x01;
            if (buffer[0] == 0x01 && buffer[1] == 0x01 && buffer[2] == 0x01)
            {
                bool isNoiseNeedToDelete = false;
                int noiseEnd = 0;
                for (int n = 0; n < buffer.Length; n++)
                {
                    if (buffer[n] == 0xb4)
                    {
                        isNoiseNeedToDelete = true;
                        noiseEnd = n;
                    }
                }

                if (isNoiseNeedToDelete)
                {
                    var data = new byte[noiseEnd - 3];
                    for (int i = 0; i < noiseEnd - 3; i++)
                        data[i] = buffer[i + 3];

                    for (int i = 0; i < data.Length; i++)
                        checkSum ^= data[i];
                    // The data passes when 1 XORed with all its bytes has zero in its low six
                    // bits. A 0xB4 straight after the header leaves no data, and the seed of 1
                    // then fails the check.
                    checkSum &= 0x3F;

                    if (checkSum != 0)//data chech sum is false
                        return false;
                    // Each byte is lowered by 0x60. The buffer is then zeroed by copying a fresh
                    // array over it and refilled from index 0 with all data bytes except the last,
                    // which is the checksum.
                    for (int i = 0; i < data.Length; i++)
                        data[i] = (byte)(data[i] - 0x60);

                    var temp = new byte[buffer.Length];
                    temp.CopyTo(buffer, 0);

                    for (int i = 0; i < data.Length - 1; i++)//Remove CheckSum
                        buffer[i] = data[i];

                }

            }
            return true;
        }


    }

}
