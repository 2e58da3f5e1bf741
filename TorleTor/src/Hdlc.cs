/*
 * Sits between callers and HdlcPacket. Outgoing command bytes, or text encoded with code page
 * 1252, pass through EncryptData and are wrapped in an HdlcPacket that carries the configured
 * addresses. Incoming data only passes through DecryptData. GetSessionRequestPacket builds a
 * session request, and LoadSession keeps the first byte of a reply's data. The static helpers
 * convert between little-endian byte runs and integers, dates and UTF-8 strings, and read result
 * codes from the first byte of a reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TorleTor;

namespace TorleTor
{
    public class Hdlc : Protocol
    {
        public byte SourceAddress { get; set; }

        public byte DestinationAddress { get; set; }

        public EncryptionMode EncryptionMode { get; set; }

        /// <summary>
        /// Set by LoadSession from the first byte of a session reply's data.
        /// </summary>
        private short _key;
        public const int IPD = 0x14;//20
        public const byte HdlcTerminator = 0x7E;


        public Hdlc(byte sourceAddress, byte destinationAddress, EncryptionMode encryptionMode)
        {
            SourceAddress = sourceAddress;
            DestinationAddress = destinationAddress;
            EncryptionMode = encryptionMode;
        }


        /// <summary>
        /// GetData on a received packet throws when the data begins with the login marker, and
        /// empty data makes data[0] throw.
        /// </summary>
        public void LoadSession(HdlcPacket hdlcPacket)
        {
            byte[] data = DecryptData(hdlcPacket.GetData());
            _key = data[0];
        }

        public override byte[] EncodePacket(string command)
        {
            return EncodePacket(Encoding.GetEncoding(1252).GetBytes(command));
        }

        public override byte[] EncodePacket(byte[] command)
        {
            var res = new HdlcPacket(EncryptData(command), SourceAddress, DestinationAddress);
            return res.GetHdlcBytes();
        }

        /// <summary>
        /// Does no framing, length or CRC check. Unless DecryptData throws, it always returns true
        /// with the buffer replaced.
        /// </summary>
        public override bool DecodePacket(ref byte[] buffer)
        {
            buffer = DecryptData(buffer);
            return true;
        }

        /// <summary>
        /// Only EncryptionMode.None returns the data and every other mode throws, so EncodePacket
        /// and DecodePacket only work in that mode.
        /// </summary>
        private IEnumerable<byte> EncryptData(byte[] data)
        {
            switch (EncryptionMode)
            {
                case EncryptionMode.None:
                    return data;
                case EncryptionMode.Aes:
                    throw new NotImplementedException("EncryptionMode.Aes");
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private byte[] DecryptData(byte[] buffer)
        {
            switch (EncryptionMode)
            {
                case EncryptionMode.None:
                    return buffer;
                case EncryptionMode.Aes:
                    throw new NotImplementedException("EncryptionMode.Aes");
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The single data byte is 0x01 when any encryption mode is requested and 0x00 otherwise.
        /// Only the session flag is set, so the status byte is 0x08.
        /// </summary>
        public static byte[] GetSessionRequestPacket(byte sourceAddress, byte destAddress, EncryptionMode encryptionMode)
        {
            var packet = new HdlcPacket(
                new[] { encryptionMode != EncryptionMode.None ? (byte)0x01 : (byte)0x00 },
                sourceAddress, destAddress, false, false, false, true
                );
            byte[] bytes = packet.GetHdlcBytes();
            return bytes;
        }


        /// <summary>
        /// Each byte's hex digits go in front of the string built so far, so the first byte is the
        /// least significant: {0x01, 0x02} gives "0201", which is 513. This is the reverse of the
        /// GNetPlus order.
        /// </summary>
        private static string BytesToNumber(byte[] data, int offset, int count)
        {
            string tmpStr = string.Empty;
            for (int i = 0; i < count; i++)
            {
                tmpStr = data[offset + i].ToString("X2") + tmpStr;
            }
            return tmpStr;
        }

        public static Int16 BytesToInt16(byte[] data, int offset, int count)
        {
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
        public static UInt32 BytesToUInt32(byte[] data)
        {
            // Always reads the first four bytes, whatever the array length.
            return BytesToUInt32(data, 0, 4);
        }
        public static Int64 BytesToInt64(byte[] data, int offset, int count)
        {
            return Int64.Parse(BytesToNumber(data, offset, count), System.Globalization.NumberStyles.HexNumber);
        }
        public static Int64 BytesToInt64(byte[] data)
        {
            return BytesToInt64(data, 0, data.Length);
        }

        /// <summary>
        /// Writes the low byte first to match BytesToNumber: 0x1234 gives {0x34, 0x12}, which
        /// BytesToInt16 reads back as 0x1234.
        /// </summary>
        public static byte[] Int16ToBytes(Int16 value)
        {
            return new[] { (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF) };
        }
        public static byte[] Int32ToBytes(Int32 value)
        {
            return new[] { (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF), (byte)((value >> 16) & 0xFF), (byte)((value >> 24) & 0xFF) };
        }
        public static byte[] Int64ToBytes(Int64 value)
        {
            return new[] { (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF), (byte)((value >> 16) & 0xFF), (byte)((value >> 24) & 0xFF),
                                  (byte)((value >> 32) & 0xFF),(byte)((value >> 40) & 0xFF),(byte)((value >> 48) & 0xFF), (byte)((value >> 56) & 0xFF) 
                                };
        }
        /// <summary>
        /// From offset, the year comes first as two bytes, low byte first, so 0x05 0x07 gives
        /// 0x0705. Month, day, hour, minute and an optional second follow, each a plain binary
        /// value; formatting with D2 and parsing back leaves the number unchanged. The second is
        /// read when count is 0 and the array has a byte after the minute, or when count is above
        /// 6; otherwise it is 0.
        /// </summary>
        public static DateTime BytesToDateTime(byte[] data, int offset, int count)
        {
            int year = (data[offset + 1] << 8) + data[offset];
            int month = int.Parse(data[offset + 2].ToString("D2"));
            int day = int.Parse(data[offset + 3].ToString("D2"));
            int hour = int.Parse(data[offset + 4].ToString("D2"));
            int minute = int.Parse(data[offset + 5].ToString("D2"));
            int second = 0;
            if ((data.Length > offset + 6 && count == 0) || (count > 6))
            {
                second = int.Parse(data[offset + 6].ToString("D2"));
            }

            // Years above 1800 are taken as Gregorian. Smaller years are read as Persian calendar
            // dates and converted, so the returned DateTime is Gregorian either way.
            if (year > 1800)
            {
                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
                return new DateTime(year, month, day, hour, minute, second, 0, culture.Calendar);
            }
            System.Globalization.PersianCalendar persianCalendar = new System.Globalization.PersianCalendar();
            return persianCalendar.ToDateTime(year, month, day, hour, minute, second, 0);
        }
        public static DateTime BytesToDateTime(byte[] data)
        {
            return BytesToDateTime(data, 0, 0);
        }
        /// <summary>
        /// Writes a leading 0x00 before the year, so the layout that BytesToDateTime reads starts
        /// at index 1. BytesToDateTime(bytes, 1, 7) reads back every field, seconds included. The
        /// year comes from DateTime.Year, which is Gregorian.
        /// </summary>
        public static byte[] DateTimeToBytes(DateTime value)
        {
            Int16 year = Convert.ToInt16(value.Year);
            return new byte[]{0x00,(byte)(year & 0xFF), (byte)((year >> 8) & 0xFF),
                              Convert.ToByte(value.Month), Convert.ToByte(value.Day),
                              Convert.ToByte(value.Hour), Convert.ToByte(value.Minute), Convert.ToByte(value.Second)};
        }

        /// <summary>
        /// The first byte is cast without a range check, so a byte with no named HdlcResults member
        /// still yields a value.
        /// </summary>
        public static HdlcResults GetResultType(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }
            return (HdlcResults)packet[0];
        }
        public static HdlcFullPersonItemResults GetHdlcFullPersonItemResultType(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
            {
                throw new InvalidRecordException(string.Empty);
            }
            return (HdlcFullPersonItemResults)packet[0];
        }

        /// <summary>
        /// Uses UTF-8 here, while EncodePacket(string) and HdlcPacket use code page 1252.
        /// </summary>
        public static string BytesToString(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }
        public static byte[] StringToBytes(string str)
        {
            return (Encoding.UTF8.GetBytes(str));
        }
    }

}
