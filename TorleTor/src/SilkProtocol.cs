/*
 * Builds and checks fixed 13-byte packets, optionally followed by extra bytes. A packet is the
 * start byte 0x70, ten data bytes, an 8-bit sum of the first eleven bytes, and the delimiter 0x0A.
 * ProcessRecievedData finds start and delimiter positions in a receive buffer and pairs those
 * exactly 13 bytes apart.
 */
using System;

namespace TorleTor
{
    public class SilkProtocol : Protocol
    {
        /// <summary>
        /// Packets shorter than 13 bytes are rejected. The byte sum wraps at 256, so the modulo
        /// changes nothing. The delimiter and any bytes after index 12 are not checked, and the
        /// buffer is left unchanged.
        /// </summary>
        public override bool DecodePacket(ref byte[] buffer)
        {
            if (buffer.Length < 13)
            {
                return false;
            }

            byte sum = 0;

            for (int i = 0; i < 11; i++)
            {
                sum += buffer[i];
            }

            if (sum % 256 != buffer[11])
            {
                return false;
            }
            return true;

        }
        /// <summary>
        /// The first 20 hex digits fill bytes 1 to 10, so a shorter command makes Substring throw.
        /// Each further pair of digits adds one byte after the delimiter, giving command.Length / 2
        /// + 3 bytes. Example: "01" followed by eighteen zeros gives the checksum 0x70 + 0x01 =
        /// 0x71.
        /// </summary>
        public override byte[] EncodePacket(string command)
        {
            var outPacket = new byte[command.Length / 2 + 3];

            outPacket[0] = (byte)0x70;
            outPacket[1] = Convert.ToByte(command.Substring(0, 2), 16);
            // Fields 2 to 5 are hex, as Format and FormatID write them.
            outPacket[2] = Convert.ToByte(command.Substring(2, 2), 16);
            outPacket[3] = Convert.ToByte(command.Substring(4, 2), 16);
            outPacket[4] = Convert.ToByte(command.Substring(6, 2), 16);
            outPacket[5] = Convert.ToByte(command.Substring(8, 2), 16);
            outPacket[6] = Convert.ToByte(command.Substring(10, 2), 16);
            outPacket[7] = Convert.ToByte(command.Substring(12, 2), 16);
            outPacket[8] = Convert.ToByte(command.Substring(14, 2), 16);
            outPacket[9] = Convert.ToByte(command.Substring(16, 2), 16);
            outPacket[10] = Convert.ToByte(command.Substring(18, 2), 16);

            Byte sum = 0x00;
            for (int i = 0; i < 11; i++) sum += outPacket[i];
            sum = Convert.ToByte(sum % 256);
            outPacket[11] = sum;
            outPacket[12] = (byte)0x0A;//Delimiter

            if (command.Length > 20)
            {
                int ind = 13;
                for (int i = 20; i < command.Length; i += 2)
                {
                    outPacket[ind++] = Convert.ToByte(command.Substring(i, 2), 16);
                }
            }
            return outPacket;
        }

        public override System.Collections.Generic.List<System.Collections.Generic.List<int>> ProcessRecievedData(byte[] recievedBytesRepository, bool packetRecieveMode, out System.Collections.Generic.List<int> startBytes, out System.Collections.Generic.List<int> endBytes, out int standardLength)
        {
            byte START_BYTE = 0x70;
            byte END_BYTE = 0x0A;
            
            startBytes = new System.Collections.Generic.List<int>();
            endBytes = new System.Collections.Generic.List<int>();
            standardLength = 13;
            System.Collections.Generic.List<System.Collections.Generic.List<int>> StartPacketStops = new System.Collections.Generic.List<System.Collections.Generic.List<int>>();

            // A byte equal to 0x70 or 0x0A inside a packet is recorded too; only the length test
            // below separates real boundaries.
            for (int i = 0; i < recievedBytesRepository.Length; i++)
            {
                if (recievedBytesRepository[i] == START_BYTE)
                {
                    startBytes.Add(i);
                }
                else if (recievedBytesRepository[i] == END_BYTE)
                {
                    endBytes.Add(i);
                }
            }

            // Returns [i, j] pairs that index startBytes and endBytes, taking for each start the
            // first end 12 positions later. For example, 0x70 at 0 and 0x0A at 12 give [0, 0].
            for (int i = 0; i < startBytes.Count; i++)
            {

                for (int j = 0; j < endBytes.Count; j++)
                {
                    if ((endBytes[j] - startBytes[i]) + 1 == standardLength)
                    {
                        StartPacketStops.Add(new System.Collections.Generic.List<int>() { i, j });
                        break;

                    }

                }
            }

            return StartPacketStops;
        }
    }
}
