/*
 * Builds and checks frames made of SOH (0x01), an address byte, the payload and two CRC bytes,
 * high byte first. The CRC is a reflected 16-bit CRC with initial value 0xFFFF and polynomial
 * 0xA001, taken over the address and payload. EncodePacket writes DestinationAddress into outgoing
 * frames. DecodePacket requires incoming frames to carry SourceAddress and then strips the framing
 * in place. Static helpers classify the first payload byte as a result code and read big-endian
 * integers from payload bytes.
 */
using System;

namespace TorleTor
{
    class GNetPlus : Protocol
    {
        private const byte SOH = 0x01;
        public byte SourceAddress { get; set; }
        public byte DestinationAddress { get; set; }

        public GNetPlus()
        {
            SourceAddress = 0x01;
            DestinationAddress = 0x01;
        }
        public GNetPlus(byte sourceAddr, byte destAddr)
        {
            SourceAddress = sourceAddr;
            DestinationAddress = destAddr;
        }
        /// <summary>
        /// count is an end index, not a length: bytes offset through count-1 are processed. So
        /// (buffer, 1, Length-2) covers everything between the SOH and the two CRC bytes.
        /// </summary>
        private static UInt16 calcCRC16(byte[] buffer, int offset, int count)
        {

            UInt16 wCRCin = 0xFFFF;
            int c = offset;
            while (c < count)
            {
                wCRCin ^= buffer[c];
                for (int i = 0; i < 8; i++)
                {
                    UInt16 temp = wCRCin;
                    wCRCin >>= 1;
                    if ((temp & 0x01) != 0)
                    {
                        wCRCin ^= 0xa001;
                    }
                }
                c++;
            }
            return (wCRCin);
        }
        /// <summary>
        /// Computes the same CRC bit by bit, starting at index 1. With isCheck set, the last two
        /// bytes, which hold a received CRC, are left out. The result comes from BitConverter, so
        /// it is in host byte order.
        /// </summary>
        private byte[] calcCRC16(byte[] buffer, bool isCheck)
        {

            ushort wCRCin = 0xFFFF;
            int count = 1;
            while (count < (isCheck ? buffer.Length - 2 : buffer.Length))
            {
                byte wChar = buffer[count];
                for (int i = 0; i < 8; i++)
                {
                    ushort temp = (byte)((wChar ^ (byte)wCRCin) & 0x01) == 0x01 ? (ushort)((wCRCin >> 1) ^ 0xa001) : (ushort)(wCRCin >> 1);
                    wCRCin = temp;
                    wChar >>= 1;
                }
                count++;
            }
            return BitConverter.GetBytes(wCRCin);
        }
        public override bool DecodePacket(ref byte[] buffer)
        {
            if (buffer[0] != SOH) return false;
            if (buffer[1] != SourceAddress) return false;
            // On a little-endian host checksum[0] is the low CRC byte, so the frame is expected to
            // end with the high byte, then the low byte.
            byte[] checksum = BitConverter.GetBytes(calcCRC16(buffer, 1, buffer.Length - 2));
            if ((buffer[buffer.Length - 2] != checksum[1]) || (buffer[buffer.Length - 1] != checksum[0])) return false;

            // Keeps the payload only, with SOH, address and CRC removed: the 5-byte frame 01 01 06
            // hi lo becomes {0x06}.
            var packet = new byte[buffer.Length - 4];
            Array.Copy(buffer, 2, packet, 0, buffer.Length - 4);
            buffer = packet;
            return true;
        }
        public bool DecodePacketOnlineEnCoder(ref byte[] buffer)
        {
            if (buffer[0] != SOH) return false;
            if (buffer[1] != SourceAddress) return false;
            byte[] checksum = BitConverter.GetBytes(calcCRC16(buffer, 1, buffer.Length - 2));
            if ((buffer[buffer.Length - 2] != checksum[1]) || (buffer[buffer.Length - 1] != checksum[0])) return false;

            // Works like DecodePacket but drops two more leading bytes. The result starts at index
            // 4 and is six bytes shorter than the frame.
            var packet = new byte[buffer.Length - 6];
            Array.Copy(buffer, 4, packet, 0, buffer.Length - 6);
            buffer = packet;
            return true;
        }

        public override byte[] EncodePacket(string command)
        {
            // command is hex text, two digits per byte, and an odd length makes the last Substring
            // throw. The frame is four bytes longer than the decoded payload.
            var outPacket = new byte[command.Length / 2 + 4];
            outPacket[0] = (byte)0x01;
            outPacket[1] = (byte)DestinationAddress;
            for (int i = 0; i < command.Length; i += 2)
            {
                outPacket[i / 2 + 2] = Convert.ToByte(command.Substring(i, 2), 16);
            }
            byte[] checksum = BitConverter.GetBytes(calcCRC16(outPacket, 1, outPacket.Length - 2));

            outPacket[command.Length / 2 + 2] = checksum[1];
            outPacket[command.Length / 2 + 3] = checksum[0];
            return outPacket;

        }
        /// <summary>
        /// Null or empty input throws. 0x06 and 0x12 are recognised from the first byte alone. A
        /// NAck is only accepted as a 3-byte packet, and its third byte is returned as the result,
        /// so 15 xx E7 gives CRCError. Any other packet throws InvalidRecordException.
        /// </summary>
        public static GNetPlusResults GetResultType(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
                throw new ArgumentNullException();

            if (packet[0] == (byte)GNetPlusResults.Ack)
                return GNetPlusResults.Ack;

            if (packet[0] == (byte)GNetPlusResults.Event)
                return GNetPlusResults.Event;

            if (packet[0] == (byte)GNetPlusResults.NAck && packet.Length == 3)
                return (GNetPlusResults)(packet[2]);

            throw new InvalidRecordException(packet.ToString());
        }
        /// <summary>
        /// Appends each byte as two hex digits in order, so the first byte is the most significant:
        /// {0x01, 0x02} gives "0102".
        /// </summary>
        private static string BytesToNumber(byte[] data, int offset, int count)
        {
            string tmpStr = string.Empty;
            for (int i = 0; i < count; i++)
            {
                tmpStr += data[offset + i].ToString("X2");
            }
            return tmpStr;
        }
        public static Int16 BytesToInt16(byte[] data, int offset, int count)
        {
            // Parsing hex into a signed type reads the digits as two's complement, so {0xFF, 0xFF}
            // gives -1. More digits than the type holds overflow, and count 0 gives an empty
            // string that fails to parse.
            return Int16.Parse(BytesToNumber(data, offset, count), System.Globalization.NumberStyles.HexNumber);
        }
        public static Int16 BytesToInt16(byte[] data)
        {
            return BytesToInt16(data, 0, data.Length);
        }
        public static Int32 BytesToInt32(byte[] data, int offset, int count)
        {
            return Int32.Parse(BytesToNumber(data, offset, count), System.Globalization.NumberStyles.HexNumber);
        }
        public static UInt32 BytesToUInt32(byte[] data, int offset, int count)
        {
            return UInt32.Parse(BytesToNumber(data, offset, count), System.Globalization.NumberStyles.HexNumber);
        }

        public static Int32 BytesToInt32(byte[] data)
        {
            return BytesToInt32(data, 0, data.Length);
        }
        public static Int64 BytesToInt64(byte[] data, int offset, int count)
        {
            return Int64.Parse(BytesToNumber(data, offset, count), System.Globalization.NumberStyles.HexNumber);
        }
        public static Int64 BytesToInt64(byte[] data)
        {
            return BytesToInt64(data, 0, data.Length);
        }

        #region Nested type: GNetPlusResults

        /// <summary>
        /// GetResultType returns these members either directly from the first byte or by casting
        /// the third byte of a NAck.
        /// </summary>
        public enum GNetPlusResults
        {
            Ack = 0x06,
            AccessDenied = 0xE0,
            IllegalQueryCode = 0xE4,
            Overrun = 0xE6,
            CRCError = 0xE7,
            OutofMemory = 0xED,
            AddressNumberOutofRange = 0xEE,
            ErrorUnknown = 0xEF,
            Event = 0x12,
            NAck = 0x15
        }

        #endregion
    }


}
