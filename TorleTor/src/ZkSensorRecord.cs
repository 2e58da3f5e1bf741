/*
 * Turns a terminal record, given as a string of single-byte characters or as raw bytes, into a
 * ZkSensorRecord by reading fixed byte offsets, with multi-byte numbers read little-endian, and
 * can turn that into a SensorRecord. Parse, TryParse and ParseJustForReadTemplate check for empty
 * input and then pass the bytes to one of two ParseRecord overloads, which rethrow any failure as
 * InvalidDataInRecordException. The public hex helpers do the byte reversal for those overloads.
 * CalcDateTime must be called after parsing, since it reads Param, Size and ExtraData to set
 * DateTime.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using TorleTor.Enum;

namespace TorleTor
{
    public class ZkSensorRecord : Record
    {
        #region Members
        private byte _command;
        private long _param;
        private long _paramFirstHalf;
        private long _paramSecondHalf;
        private long _size;
        private long _sizeFirstHalf;
        private long _sizeSecondHalf;
        /// <summary>
        /// Holds the bytes after the first 13 of the parsed input; stays null when the input is 13
        /// bytes or fewer.
        /// </summary>
        private byte[] _extraData;
        private ScanStateZk _scanStateZk;
        /// <summary>
        /// Set only by the ParseRecord overload that splits the size bytes, which puts bytes 8 and
        /// 9 here.
        /// </summary>
        private int _helperForTwoPartFields;
        #endregion

        #region Properties
        public byte Command
        {
            get => _command;
            set => _command = value;
        }

        public long Param
        {
            get => _param;
            set => _param = value;
        }

        public long ParamFirstHalf
        {
            get => _paramFirstHalf;
            set => _paramFirstHalf = value;
        }

        public long ParamSecondHalf
        {
            get => _paramSecondHalf;
            set => _paramSecondHalf = value;
        }

        public long Size
        {
            get => _size;
            set => _size = value;
        }

        public long SizeFirstHalf
        {
            get => _paramFirstHalf;
            set => _paramFirstHalf = value;
        }

        public long SizeSecondHalf
        {
            get => _sizeSecondHalf;
            set => _sizeSecondHalf = value;
        }

        public byte[] ExtraData
        {
            get => _extraData;
            set => _extraData = value;
        }

        public ScanStateZk ScanStateZk
        {
            get => _scanStateZk;
            set => _scanStateZk = value;
        }

        public int HelperForTwoPartFields
        {
            get => _helperForTwoPartFields;
            set => _helperForTwoPartFields = value;
        }
        #endregion

        #region Utility functions
        /// <summary>
        /// ID and DateTime come from the Record base. The long-to-int casts run unchecked by
        /// default, so a four-byte Size or Param above int.MaxValue comes out negative.
        /// </summary>
        public SensorRecord ConvertToSensorRecord()
        {
            return new SensorRecord
            {
                ID = ID,
                Command = Command,
                Size = (int)Size,
                Param = (int)Param,
                Quality = 0,
                DateTime = DateTime,
                ScanState = ScanStateZk.ToScanState()
            };
        }

        /// <summary>
        /// Builds the date from the low three bytes of Param (year offset from 2000, month, day)
        /// and the time from ExtraData bytes 0, 1 and 3, only when ExtraData exists and Size is
        /// below 16. ExtraData under 4 bytes, an impossible date, or text the current culture can't
        /// parse is swallowed by the catches and leaves DateTime as it was.
        /// </summary>
        public void CalcDateTime()
        {
            try
            {
                if (_extraData != null && Size < 16)
                {
                    var hour = _extraData[0];
                    var minute = _extraData[1];
                    var second = _extraData[3];
                    // BitConverter uses machine byte order; on a little-endian machine param[0],
                    // param[1] and param[2] are input bytes 2, 3 and 4, since Param was read
                    // little-endian from them.
                    var param = BitConverter.GetBytes(Param);
                    try
                    {
                        this.DateTime = System.DateTime.Parse($"{2000 + param[0]}/{param[1]}/{param[2]} {hour}:{minute}:{second}");
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static ZkSensorRecord Parse(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                throw new InvalidRecordException(s);
            }

            // Code page 1252 is single-byte, so character n of the string becomes byte n of the
            // record.
            var data = Encoding.GetEncoding(1252).GetBytes(s);

            if (data.Length > 13)
            {
                //aggregated records
                var parsedData = new ZkSensorRecord[data.Length / 13];
                var temp = new byte[13];
                for (int i = 0; i < data.Length / 13; i++)
                {
                    Array.Copy(data, i * 13, temp, 0, 13);
                    parsedData[i] = ParseRecord(temp);
                }
            }

            // The whole array is parsed as one record, so on input longer than 13 bytes everything
            // from byte 13 on ends up in ExtraData.
            return ParseRecord(data);
        }

        public static byte[] Parse2(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                throw new InvalidRecordException(s);
            }

            return Encoding.GetEncoding(1252).GetBytes(s);
        }

        public static ZkSensorRecord ParseJustForReadTemplate(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                throw new InvalidRecordException(s);
            }

            var data = Encoding.GetEncoding(1252).GetBytes(s);
            return ParseRecord(data, 4);
        }

        /// <summary>
        /// Returns the bytes between a 26-byte head and a 4-byte tail: a 100-byte input gives 70
        /// bytes, indexes 26 to 95. Parse runs first, so empty input or input under 11 bytes throws
        /// its exception; input of 11 to 29 bytes passes Parse but the negative array length then
        /// throws.
        /// </summary>
        public static byte[] ParseTemplate(string s)
        {
            var sensorRecord = Parse(s);
            var data = Encoding.GetEncoding(1252).GetBytes(s);
            var temp = new byte[data.Length - 26 - 4];
            Array.Copy(data, 26, temp, 0, data.Length - 26 - 4);
            return temp;
        }

        public static ZkSensorRecord Parse(byte[] s)
        {
            if (s == null || s.Length == 0)
            {
                throw new InvalidRecordException("");
            }

            return ParseRecord(s);
        }

        /// <summary>
        /// Layout: byte 1 is Command, bytes 2 to 5 Param, bytes 6 to 9 Size, byte 10 the scan
        /// state, bytes 13 on ExtraData; bytes 0, 11 and 12 are not read. Input under 11 bytes
        /// fails an index or copy and comes out as InvalidDataInRecordException carrying the bytes
        /// as ASCII text.
        /// </summary>
        private static ZkSensorRecord ParseRecord(byte[] sArray)
        {
            #region With Exception
            try
            {
                var result = new ZkSensorRecord();
                result.Command = sArray[1];

                result.Param = ReverseAndConvertToDecimal(sArray, 2, 4);
                result.ParamFirstHalf = ReverseAndConvertToDecimal(sArray, 2, 2);
                result.ParamSecondHalf = ReverseAndConvertToDecimal(sArray, 4, 2);
                result.Size = ReverseAndConvertToDecimal(sArray, 6, 4);
                result.SizeFirstHalf = ReverseAndConvertToDecimal(sArray, 6, 2);
                result.SizeSecondHalf = ReverseAndConvertToDecimal(sArray, 8, 2);
                result.ScanStateZk = (ScanStateZk)sArray[10];
                if (sArray.Length > 13)
                {
                    result.ExtraData = new byte[sArray.Length - 13];
                    Array.Copy(sArray, 13, result.ExtraData, 0, sArray.Length - 13);
                }

                return result;
            }
            catch
            {
                throw new InvalidDataInRecordException(Encoding.ASCII.GetString(sArray));
            }
            #endregion
        }

        /// <summary>
        /// Reads through hex strings instead; ID and Param both come from bytes 2 to 5. With
        /// indexOfTwoPartedField 4, Size comes from bytes 6 and 7 and HelperForTwoPartFields from 8
        /// and 9; any other value reads bytes 6 to 9 as Size. ExtraData is not filled here.
        /// </summary>
        private static ZkSensorRecord ParseRecord(byte[] sArray, int indexOfTwoPartedField)
        {
            #region With Exception
            try
            {
                var result = new ZkSensorRecord();
                result.Command = sArray[1];
                try
                {
                    result.ID = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 5), 16);
                }
                catch (Exception)
                {
                }
                // Convert.ToInt32 with base 16 reads eight hex digits as two's complement, so
                // "FFFFFFFF" gives -1.
                result.Param = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 5), 16);
                if (indexOfTwoPartedField == 4)
                {
                    result.Size = Convert.ToInt32(ReverseBytesOrderAndConvertToHexStringTwoByteField(sArray, 7), 16);
                    result.HelperForTwoPartFields = Convert.ToInt32(ReverseBytesOrderAndConvertToHexStringTwoByteField(sArray, 9), 16);
                }
                else
                {
                    result.Size = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 9), 16);
                }
                result.ScanStateZk = (ScanStateZk)sArray[10];
                return result;
            }
            catch
            {
                throw new InvalidDataInRecordException(Encoding.ASCII.GetString(sArray));
            }
            #endregion
        }

        /// <summary>
        /// Reads bytes index, index-1, index-2 and index-3, each as two uppercase hex digits: bytes
        /// 78 56 34 12 at positions 2 to 5 with index 5 give "12345678". An index below 3 runs past
        /// the array start and throws.
        /// </summary>
        public static string ReverseBytesOrderAndConvertToHexString(byte[] result, int index)
        {
            var str = string.Empty;
            for (var i = index; i > (index - 4); i--)
            {
                var numstr = Convert.ToString(Convert.ToByte(result.GetValue(i)), 16);
                if (numstr.Length < 2)
                {
                    str += "0" + numstr;
                    continue;
                }

                str += numstr;
            }
            return str.ToUpper();
        }

        /// <summary>
        /// Copies count bytes from index, reverses them and reads the hex text, giving a
        /// little-endian unsigned value: bytes 34 12 at index 2, count 2, give "1234", which is
        /// 4660.
        /// </summary>
        public static long ReverseAndConvertToDecimal(byte[] total, int index, int count)
        {
            var temp = new byte[count];
            Array.Copy(total, index, temp, 0, count);

            byte[] result = new byte[temp.Length];
            int k = 0;
            for (int i = temp.Length - 1; i >= 0; i--)
            {
                result[k++] = temp[i];
            }
            return Convert.ToInt64(ByteArrayToString(result), 16);
        }

        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }

        /// <summary>
        /// Two-byte form of the helper above: bytes 06 then 01 at positions 6 and 7, with index 7,
        /// give "0106", which is 262.
        /// </summary>
        public static string ReverseBytesOrderAndConvertToHexStringTwoByteField(byte[] result, int index)
        {
            var str = string.Empty;
            for (var i = index; i > (index - 2); i--)
            {
                var numstr = Convert.ToString(Convert.ToByte(result.GetValue(i)), 16);
                if (numstr.Length < 2)
                {
                    str += "0" + numstr;
                    continue;
                }

                str += numstr;
            }
            return str.ToUpper();
        }


        /// <summary>
        /// Any exception from Parse, including the empty-input check, gives false with result set
        /// to null.
        /// </summary>
        public static bool TryParse(string s, out ZkSensorRecord result)
        {
            result = new ZkSensorRecord();
            try
            {
                result = Parse(s);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }

            return true;
        }

        public static bool TryParse(byte[] s, out ZkSensorRecord result)
        {
            result = new ZkSensorRecord();
            try
            {
                result = Parse(s);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }

            return true;
        }

        #endregion
    }
}
