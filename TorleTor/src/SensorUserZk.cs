/*
 * Decodes a user table packed as consecutive 28-byte records into user objects. Each record yields
 * a 16-bit little-endian id from bytes 0 and 1, a template count from byte 3, and a sub-id bitmask
 * from bytes 4 and 5, which GetSubIds turns into numbers by way of binary strings. GetUsers keeps
 * every record, while GetUsersAsSensorUser drops id 0 and marks each result as Zk. A trailing
 * partial record is ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorleTor
{
    public class SensorUserZk
    {
        public byte[] ByteUserId { get; set; }
        public int UserId;
        public byte ByteUserPremission { get; set; }
        public byte ByteFingerPrintCount { get; set; }
        public byte ByteSubIds { get; set; }
        public byte BytePin2 { get; set; }
        public byte ByteUserName { get; set; }
        public byte BytePassword { get; set; }
        public byte ByteCardId { get; set; }
        public int TemplateCount;
        public List<int> SubIds;
        public const int Length = 28;

        /// <summary>
        /// Only the low two bytes of UserId are written, little-endian. The other 26 bytes stay
        /// zero, so ids above 65535 lose their high bits.
        /// </summary>
        public byte[] GetBytes()
        {
            var temp = new byte[Length];
            var bytes = BitConverter.GetBytes(UserId);
            temp[0] = bytes[0];
            temp[1] = bytes[1];

            return temp;
        }

        /// <summary>
        /// Bit n of input[0] maps to sub id n + 1, and bit n of input[1] maps to n + 9. Example: 05
        /// 00 gives 00000000 and 00000101 joined, which reverses to 1010000000000000, so the sub
        /// ids are 1 and 3.
        /// </summary>
        private static List<int> GetSubIds(byte[] input)
        {
            var result = new List<int>();
            var hex1 = input[0].ToString("X");
            var fullString = HexToBinary(input[1].ToString("X")).PadLeft(8, '0') +
                            HexToBinary(hex1).PadLeft(8, '0');
            fullString = ReverseString(fullString);
            for (var i = 0; i < fullString.Length; i++)
            {
                if (fullString[i].Equals('1'))
                {
                    result.Add(i + 1);
                }
            }
            return result;
        }

        /// <summary>
        /// Only the lowest byte of the parsed value is used, and the binary text is padded to at
        /// least four digits; callers pad it further to eight.
        /// </summary>
        private static string HexToBinary(string hexValue)
        {
            var bytes = BitConverter.GetBytes(ulong.Parse(hexValue, NumberStyles.HexNumber));
            var result = string.Empty;
            result += Convert.ToString(bytes[0], 2);
            var temp = string.Empty;
            if (result.Length < 4)
            {
                for (var i = 0; i < 4 - result.Length; i++)
                {
                    temp += "0";
                }
            }
            result = temp + result;
            return result;
        }

        /// <summary>
        /// Pads to four characters before reversing; the 16-character strings from GetSubIds never
        /// need this.
        /// </summary>
        private static string ReverseString(string input)
        {
            var temp = string.Empty;
            if (input.Length < 4)
            {
                for (var i = 0; i < 4 - input.Length; i++)
                {
                    temp += "0";
                }
                input = temp + input;
            }
            var result = string.Empty;
            for (var i = input.Length - 1; i > -1; i--)
            {
                result += input[i];
            }
            return result;
        }

        public static List<SensorUserZk> GetUsers(byte[] userBytes)
        {
            var result = new List<SensorUserZk>();
            for (var i = 0; i <= userBytes.Length - Length; i = i + Length)
            {
                if (i > userBytes.Length)
                {
                    break;
                }
                // Byte 2 of each record is not read, so ids range from 0 to 65535.
                var userId = BitConverter.ToInt32(new[] { userBytes[i], userBytes[i + 1], (byte)0, (byte)0 }, 0);
                var templateCount = Convert.ToInt32(userBytes[i + 3]);
                var subIds = GetSubIds(new[] { userBytes[i + 4], userBytes[i + 5] });

                var sensorUserZk = new SensorUserZk
                {
                    UserId = userId,
                    TemplateCount = templateCount,
                    SubIds = subIds
                };
                result.Add(sensorUserZk);
            }

            return result;
        }

        public static List<SensorUser> GetUsersAsSensorUser(byte[] userBytes)
        {
            var result = new List<SensorUser>();
            for (var i = 0; i <= userBytes.Length - Length; i = i + Length)
            {
                if (i > userBytes.Length)
                {
                    break;
                }
                var userId = BitConverter.ToInt32(new[] { userBytes[i], userBytes[i + 1], (byte)0, (byte)0 }, 0);
                var templateCount = Convert.ToInt32(userBytes[i + 3]);
                var subIds = GetSubIds(new[] { userBytes[i + 4], userBytes[i + 5] });

                var sensorUser = new SensorUser
                {
                    UserId = userId,
                    SubIds = subIds,
                    TemplateCount = templateCount,
                    SensorType = ProtocolType.Zk
                };
                // Records with id 0 are left out here but kept by GetUsers.
                if (userId != 0)
                {
                    result.Add(sensorUser);
                }
            }

            return result;
        }
    }


}
