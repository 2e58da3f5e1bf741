using System;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// A GPS collector's 23-byte record: bytes 2-4 are its 24-bit running number, high byte first,
    /// taken as the record's ID. A record that is not whole is not parsed.
    /// </summary>
    public class GpsClockRecord : Record
    {
        public const int Length = 23;

        public static bool TryParse(byte[] data, out GpsClockRecord result)
        {
            result = null;
            if (data == null || data.Length != Length)
                return false;
            result = new GpsClockRecord
            {
                RawData = Encoding.GetEncoding(1252).GetString(data),
                ID = (data[2] << 16) | (data[3] << 8) | data[4]
            };
            return true;
        }
    }

    /// <summary>
    /// A line of a record file holds one clock record as the clock sent it.
    /// </summary>
    public static class FileRecord
    {
        public static Record Parse(string line)
        {
            return ClockRecord.Parse(line);
        }
    }

    /// <summary>
    /// A record read from a POS device, kept as the text it sent.
    /// </summary>
    public class PosDeviceRecord : Record
    {
        public static bool TryParse(string data, out PosDeviceRecord result)
        {
            result = string.IsNullOrEmpty(data) ? null : new PosDeviceRecord { RawData = data };
            return result != null;
        }
    }

    public static class AccessControl
    {
        /// <summary>
        /// An access-control ID comes as eight digits, a 3-digit facility code and a 5-digit card
        /// number; the card's number is the facility code times 65536 plus that number.
        /// </summary>
        public static long ConvertAccessID(string id)
        {
            return long.Parse(id.Substring(0, 3)) * 65536 + long.Parse(id.Substring(3, 5));
        }
    }
}
