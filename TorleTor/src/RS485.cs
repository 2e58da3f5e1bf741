/*
 * Frames commands for a multidrop serial bus where each device has an address. A packet is an
 * address byte, the address with bit 6 set, the command bytes and a checksum byte, and text
 * command characters are mapped into 0x80 to 0xBF. Received buffers go through the shared noise
 * filter, which clears unrecognised data on this bus. GetPacketData checks and strips the 0x01-led
 * framing of a reply.
 */
using System;
using System.Diagnostics;
using System.Text;
using MR6100Api;

namespace TorleTor
{
    /// <summary>
    /// Multidrop RS485.
    /// </summary>
    public class RS485 : Protocol
    {
        private int _address;

        public int Address
        {
            get { return _address; }
            set { _address = value; }
        }

        public RS485()
        {
            // Default device address is 1.
            _address = 1;
        }

        public RS485(int trtNumber) { _address = trtNumber; }

        protected byte MultiCmd(string command)
        {

            // Subtracts 0x20, keeps six bits and sets bit 7. For example, 'A' (0x41) gives 0x21
            // and then 0xA1, and '^' (0x5E) gives 0xBE.
            return (byte)(((command[0] - 0x20) & 0x3F) | 0x80);
        }

        protected byte MultiCheckSum(byte[] buffer)
        {
            // XOR of all bytes, cut to six bits with bits 6 and 7 set, so the result is always
            // between 0xC0 and 0xFF. When EncodePacket calls it, the final slot is still 0, so
            // that slot does not affect the XOR.
            int check = 0;
            for (int n = 0; n < buffer.Length; n++)
                check ^= buffer[n];
            check &= 0x3F;
            check |= 0xC0;
            return (byte)check;
        }

        public override byte[] EncodePacket(string command)
        {
            // Multi-character text commands get a '^' appended before framing. 'T' commands and
            // those starting with OM, OR, DM or WREL do not.
            if (command[0] != 'T' & command.Length > 1 & !command.StartsWith("OM") & !command.StartsWith("OR") & !command.StartsWith("DM") & !command.StartsWith("WREL"))
                command += '^';

            var encodedCommand = new byte[command.Length + 3 + (command.Length > 1 ? 0 : 0)];
            // The address is written in decimal and reread as hex, so address 12 becomes byte
            // 0x12. Addresses above 99 overflow a byte and throw.
            encodedCommand[0] = Convert.ToByte("0x" + Convert.ToString(Address), 16);
            // For example, an address byte of 0x12 gives 0x52.
            encodedCommand[1] = (byte)(0x40 | encodedCommand[0]);
            for (int i = 0; i < command.Length; i++)
                encodedCommand[i + 2] = MultiCmd(command.Substring(i, 1));

            encodedCommand[command.Length + 2] = MultiCheckSum(encodedCommand);
            return encodedCommand;
        }

        public override byte[] EncodePacket(byte[] command)
        {
            var encodedCommand = new byte[command.Length + 3];
            encodedCommand[0] = Convert.ToByte("0x" + Convert.ToString(Address), 16);
            encodedCommand[1] = (byte)(0x40 | encodedCommand[0]);
            // Raw bytes are copied without MultiCmd mapping and without a '^'.
            Buffer.BlockCopy(command, 0, encodedCommand, 2, command.Length);

            encodedCommand[command.Length + 2] = MultiCheckSum(encodedCommand);
            return encodedCommand;
        }

       public override bool DecodePacket(ref byte[] buffer)
        {
             int csNow = 0;
             for (int n = 0; n < buffer.Length; ++n)
             csNow ^= buffer[n];
             csNow &= 0x3f;
             csNow |= 0xc0;
             return true;
        }

        public override void FilterNoises(byte[] Buf, ref int dataLength)
        {
            Logger.Log(TraceEventType.Verbose, "RS485 BFN=" + Encoding.GetEncoding(1252).GetString(Buf, 0, dataLength < 50 ? dataLength : 50));
            BRIRARIAFilterNoises(Buf, ref dataLength, true);
            Logger.Log(TraceEventType.Verbose, "RS485 AFN=" + Encoding.GetEncoding(1252).GetString(Buf, 0, dataLength < 50 ? dataLength : 50));
        }

        /// <summary>
        /// The last character is the checksum: the low byte of the XOR of all earlier characters,
        /// with 0 replaced by 0x40. So "AB" + 0x03 is valid, and "AA" needs 0x40.
        /// </summary>
        public static bool IsValidPacket(string packet)
        {
            var rsChecksum = (byte)packet[packet.Length - 1];

            int csNow = 0;
            for (int i = 0; i < packet.Length - 1; i++)
                csNow = (byte)(csNow ^ packet[i]);
            if (csNow == 0)
                csNow += 0x40;
            return csNow == rsChecksum;
        }

        public override string GetPacketData(string packet)
        {
            if (string.IsNullOrEmpty(packet))
                return string.Empty;
            // A reply is valid when it is longer than 4 characters, starts with 0x01 and passes
            // IsValidPacket on the span from index 3 to the second-to-last character. The result
            // drops the first three and the last two characters. Anything else gives an empty
            // string.
            return packet.Length > 4 && packet.StartsWith(((char)0x01).ToString()) && IsValidPacket(packet.Substring(3, packet.Length - 4)) ? packet.Substring(3, packet.Length - 5) : string.Empty;
        }



    }
}
