/*
 * Frames commands for a point-to-point serial link and trims its replies. A one-character command
 * becomes a single control byte, and longer commands are sent as raw bytes plus a terminator.
 * Received buffers go through the shared noise filter, with logging before and after, and
 * GetPacketData drops the final terminator character.
 */
using System.Diagnostics;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// Serial RS232.
    /// </summary>
    public class RS232 : Protocol
    {
        public override byte[] EncodePacket(string command)
        {
            // One character maps to a control code by subtracting 0x40, so "A" gives 0x01. Longer
            // commands get one extra byte: 0x14 if the command starts with 'T', otherwise CR. For
            // example, "AB" gives 41 42 0D. An empty command throws at command[0].
            var encodedCommand = new byte[command.Length + (command.Length > 1 ? 1 : 0)];
            if (command.Length == 1)
                encodedCommand[0] = (byte)(Encoding.GetEncoding(1252).GetBytes(command)[0] - 0x40);
            else {
                for (int i = 0; i < command.Length; i++) 
                    encodedCommand[i] = (byte)command[i];
                if (command[0] == 'T')
                    encodedCommand[encodedCommand.Length - 1] = 0x14;
                else
                    encodedCommand[encodedCommand.Length - 1] = 0x0d;
            }

            return encodedCommand;
        }

        /// <summary>
        /// Same framing for a command that is already in bytes.
        /// </summary>
        public override byte[] EncodePacket(byte[] command)
        {
            var encodedCommand = new byte[command.Length + (command.Length > 1 ? 1 : 0)];
            if (command.Length == 1)
                encodedCommand[0] = (byte)(command[0] - 0x40);
            else
            {
                for (int i = 0; i < command.Length; i++)
                    encodedCommand[i] = command[i];
                if (command[0] == 'T')
                    encodedCommand[encodedCommand.Length - 1] = 0x14;
                else
                    encodedCommand[encodedCommand.Length - 1] = 0x0d;
            }

            return encodedCommand;
        }


        public override void FilterNoises(byte[] Buf, ref int dataLength)
        {
            // Logs at most 50 bytes before and after filtering. Is485 is false, so an unrecognised
            // buffer is kept rather than cleared.
            Logger.Log(TraceEventType.Verbose,
                       "RS232 BFN=" + Encoding.GetEncoding(1252).GetString(Buf, 0, dataLength < 50 ? dataLength : 50));
            BRIRARIAFilterNoises(Buf, ref dataLength, false);
            Logger.Log(TraceEventType.Verbose,
                       "RS232 AFN=" + Encoding.GetEncoding(1252).GetString(Buf, 0, dataLength < 50 ? dataLength : 50));
        }

        public override string GetPacketData(string packet)
        {
            if (string.IsNullOrEmpty(packet))
                return string.Empty;
            // A packet longer than one character loses its last character, the terminator. A
            // single character is returned whole.
            if (packet.Length != 1)
                return packet.Substring(0, packet.Length - 1);
            return packet;
            }
        }
}
