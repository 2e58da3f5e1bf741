/*
 * Builds, checks and locates 13-byte packets for a serial device protocol. EncodePacket turns a
 * hex command string into bytes with a 0x70 start byte, a checksum and a 0x0A end byte,
 * DecodePacket checks that checksum, and ProcessRecievedData finds start and end bytes in a
 * receive buffer that are exactly one packet apart.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace TorleTor
{
    public class ZkProtocol : Protocol
    {
        /// <summary>
        /// Accepts a buffer of at least 13 bytes whose byte 11 equals the sum of bytes 0 to 10
        /// modulo 256; the start and end bytes themselves are not checked.
        /// </summary>
        public override bool DecodePacket(ref byte[] buffer)
        {
            if (buffer.Length < 13)
            {
                return false;
            }
            byte checkSum = 0;
            for (int i = 0; i < 11; i++)
			{
			    checkSum += buffer[i];
			}
            if (checkSum % 256 != buffer[11])
            {
                return false;
            }
            return true;
        }

        public override byte[] EncodePacket(string command)
        {
            // The command needs at least 20 hex characters and an even length: the first 20 give
            // bytes 1 to 10, and any further pairs follow the end byte from index 13, so a
            // 24-character command makes a 15-byte array.
            byte[] bPackArray = new byte[command.Length / 2 + 3];
            bPackArray[0] = 112;
            bPackArray[1] = Convert.ToByte(command.Substring(0, 2), 16);

            // Fields 2 to 5 are hex, as Format and FormatID write them.
            bPackArray[2] = Convert.ToByte(command.Substring(2, 2), 16);
            bPackArray[3] = Convert.ToByte(command.Substring(4, 2), 16);
            bPackArray[4] = Convert.ToByte(command.Substring(6, 2), 16);
            bPackArray[5] = Convert.ToByte(command.Substring(8, 2), 16);
            bPackArray[6] = Convert.ToByte(command.Substring(10, 2), 16);
            bPackArray[7] = Convert.ToByte(command.Substring(12, 2), 16);
            bPackArray[8] = Convert.ToByte(command.Substring(14, 2), 16);
            bPackArray[9] = Convert.ToByte(command.Substring(16, 2), 16);
            bPackArray[10] = Convert.ToByte(command.Substring(18, 2), 16);

            byte checkSum = 0;
            // checksum generating
            for (int i = 0; i < 11; i++)
            {
                checkSum += bPackArray[i];
            }
            checkSum = Convert.ToByte(checkSum % 256);

            bPackArray[11] = checkSum;
            bPackArray[12] = 10;
            
            if (command.Length > 20)
            {
                int k = 13;
                for (int i = 20; i < command.Length; i+= 2)
                {
                    bPackArray[k++] = Convert.ToByte(command.Substring(i, 2), 16);
                }
            }
            return bPackArray;
        }

        public override List<List<int>> ProcessRecievedData(byte[] recievedBytesRepository, bool packetRecieveMode, out List<int> startBytes, out List<int> endBytes, out int standardLength)
        {
            byte startByte = 112; //HEX
            byte endByte = 10;
            startBytes = new List<int>();
            endBytes = new List<int>();
            standardLength = 13;
            List<List<int>> packetIndexes = new List<List<int>>();

            for (int i = 0; i < recievedBytesRepository.Length; i++)
            {
                // Start and end are tested on every byte, so a data or checksum byte equal to 112
                // or 10 is also recorded.
                if (recievedBytesRepository[i] == startByte)
                {
                    startBytes.Add(i);
                }
                else if (recievedBytesRepository[i] == endByte)
                {
                    endBytes.Add(i);
                }
            }

            for (int i = 0; i < startBytes.Count; i++)
            {
                for (int j = 0; j < endBytes.Count; j++)
                {
                    // Each start is paired with the first end exactly 13 bytes on, counting both,
                    // such as start 5 and end 17; the pair holds positions in startBytes and
                    // endBytes, not buffer offsets.
                    if (endBytes[j] - startBytes[i] + 1 == standardLength)
                    {
                        packetIndexes.Add(new List<int>() { i, j });
                        break;
                    }
                }
            }

            return packetIndexes;
        } 

    }

}
