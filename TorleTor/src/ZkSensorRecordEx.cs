/*
 * Reads the same 13-byte layout as SensorRecordEx, field for field, into its own type: a command
 * byte, two 16-bit counters, a 32-bit body size and a flag, all little-endian, framed by the byte
 * value 64 at the start and 10 at byte 12. Strings are turned into bytes with code page 1252
 * before any check.
 */
using System;
using System.Text;

namespace TorleTor
{
    public class ZkSensorRecordEx
    {
        public byte Command { get; set; }
        public ushort NumberOfDataPackets { get; set; }
        public ushort Index { get; set; }
        public uint SizeOfDataBody { get; set; }
        public byte Flag { get; set; }

        public static ZkSensorRecordEx Parse(string data)
        {
            if (data == null || data == string.Empty)
            {
                throw new InvalidRecordException(data);
            }

            var bytes = Encoding.GetEncoding(1252).GetBytes(data);

            // Input that is too short passes the first test when byte 0 is 64 and then throws
            // IndexOutOfRangeException on byte 12; TryParse turns either failure into false.
            if (bytes[0] != 64 || bytes[12] != 10)
            {
                throw new InvalidRecordException(data);
            }

            var result = new ZkSensorRecordEx
            {
                Command = bytes[1]
            };
            ushort val = bytes[2];
            val |= (ushort)(bytes[3] << 8);
            result.NumberOfDataPackets = val;
            val = bytes[4];
            val |= (ushort)(bytes[5] << 8);
            result.Index = val;
            uint v2 = bytes[6];
            v2 |= ((uint)bytes[7]) << 8;
            v2 |= ((uint)bytes[8]) << 16;
            v2 |= ((uint)bytes[9]) << 24;
            result.SizeOfDataBody = v2;
            result.Flag = bytes[10];
            return result;
        }

        public static bool TryParse(string data, out ZkSensorRecordEx result)
        {
            result = new ZkSensorRecordEx();
            try
            {
                result = Parse(data);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }

            return true;
        }
    }
}
