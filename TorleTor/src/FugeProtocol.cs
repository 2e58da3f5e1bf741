/*
 * Frames and checks packets for one device protocol. Outgoing command bytes, given raw or as a hex
 * string, get three fixed header bytes in front and an 8-bit sum checksum at the end. Incoming
 * bytes are accepted when that checksum matches. ProcessRecievedData scans a receive buffer for
 * 0x6C bytes and pairs each start with an end that closes an 8-byte packet.
 */
using System;

namespace TorleTor
{
    public class FugeProtocol : Protocol
    {
        #region Static Members
        /// <summary>
        /// Adds bytes 1 through Length-2, which skips the first header byte and the checksum
        /// itself. It then compares the low 8 bits of the sum with the last byte. Null returns
        /// false.
        /// </summary>
        public static bool CrcCheck(byte[] cmd)
        {
            if (cmd == null) return false;

            int crc = 0;
            for (int i = 1; i < cmd.Length - 1; i++)
            {
                crc += cmd[i];
            }

            return ((byte)(crc & 0xff) == cmd[cmd.Length - 1]);
        }
        /// <summary>
        /// Adds every byte from index 1 to the end, the last one included. CreateCommand calls it
        /// while the last slot is still 0, so that slot adds nothing and the result matches what
        /// CrcCheck recomputes.
        /// </summary>
        public static byte CalcCrc(byte[] cmd)
        {
            int crc = 0;
            for (int i = 1; i < cmd.Length; i++)
            {
                crc += cmd[i];
            }

            return (byte)(crc & 0xff);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Only validates the checksum; the buffer is left as it is, with header and checksum still
        /// in it.
        /// </summary>
        public override bool DecodePacket(ref byte[] buffer)
        {
            return CrcCheck(buffer);
        }
        /// <summary>
        /// Reads two hex digits per byte, so "0AFF" gives {0x0A, 0xFF}. An odd digit count throws
        /// ArgumentException, and a non-hex pair makes byte.Parse throw.
        /// </summary>
        internal static byte[] ConvertHexStringToByteArray(string hexString)
        {
            if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException(
                  "The binary key cannot have an odd number of digits: " + hexString);
            }

            byte[] hexAsBytes = new byte[hexString.Length / 2];

            for (int index = 0; index < hexAsBytes.Length; index++)
            {
                string byteValue = hexString.Substring(index * 2, 2);
                hexAsBytes[index] = byte.Parse(byteValue,
                  System.Globalization.NumberStyles.HexNumber);
            }

            return hexAsBytes;
        }
        /// <summary>
        /// The result is four bytes longer than the command. Example: command {0x01, 0x02} gives 6C
        /// 63 62 01 02 followed by 0x63+0x62+0x01+0x02 = 0xC8.
        /// </summary>
        internal byte[] CreateCommand(byte[] command)
        {
            byte[] finalCommand = new byte[command.Length + 4];

            finalCommand[0] = 0x6C;
            finalCommand[1] = 0x63;
            finalCommand[2] = 0x62;
            Array.Copy(command, 0, finalCommand, 3, command.Length);

            finalCommand[command.Length + 3] = CalcCrc(finalCommand);
            

            return finalCommand;
        }

        /// <summary>
        /// Uses the same framing as CreateCommand but returns uppercase hex digits without
        /// separators, e.g. "6C63620102C8" for the command {0x01, 0x02}.
        /// </summary>
        internal string CreateStringCommand(byte[] command)
        {
            byte[] finalCommand = new byte[command.Length + 4];

            finalCommand[0] = 0x6C;
            finalCommand[1] = 0x63;
            finalCommand[2] = 0x62;
            Array.Copy(command, 0, finalCommand, 3, command.Length);

            finalCommand[command.Length + 3] = CalcCrc(finalCommand);
            string hexStr = BitConverter.ToString(finalCommand).Replace("-", "");
            return hexStr;

        }
        #endregion        
        
        /// <summary>
        /// The string must be hex digits, two per byte; it is converted to bytes and then framed.
        /// </summary>
        public override byte[] EncodePacket(String command)
        {
            return CreateCommand(ConvertHexStringToByteArray(command));
            
        }
        public override byte[] EncodePacket(byte[] command)
        {
            return CreateCommand(command);

        }
        /// <summary>
        /// Returns pairs [i, j] that index into startBytes and endBytes, not buffer positions. A
        /// pair is added for each start that has an end exactly standardLength (8) bytes later,
        /// counting both ends. For each start only the first such end is taken.
        /// </summary>
        public override System.Collections.Generic.List<System.Collections.Generic.List<int>> ProcessRecievedData(byte[] recievedBytesRepository, bool packetRecieveMode, out System.Collections.Generic.List<int> startBytes, out System.Collections.Generic.List<int> endBytes, out int standardLength)
        {
            byte START_BYTE = 0x6c;
            // START_BYTE and END_BYTE are the same value, so a 0x6C byte counts as a start only
            // while no packet is open; otherwise it closes the open one and also starts the next.
            byte END_BYTE = 0x6c;
            
            startBytes = new System.Collections.Generic.List<int>();
            endBytes = new System.Collections.Generic.List<int>();
            standardLength = 8;
            System.Collections.Generic.List<System.Collections.Generic.List<int>> StartPacketStops = new System.Collections.Generic.List<System.Collections.Generic.List<int>>();

            for (int i = 0; i < recievedBytesRepository.Length; i++)
            {
                if (recievedBytesRepository[i] == START_BYTE && startBytes.Count == endBytes.Count)
                {
                    startBytes.Add(i);
                }
                else if (recievedBytesRepository[i] == END_BYTE)
                {
                    // The open packet ends on the byte just before this 0x6C. Example: 0x6C at
                    // positions 0 and 8 gives startBytes [0, 8] and endBytes [7], so 7 - 0 + 1 = 8
                    // and the pair [0, 0] is added. The packet starting at 8 stays open until
                    // another 0x6C arrives.
                    endBytes.Add(i - 1);
                    startBytes.Add(i);
                }
            }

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
