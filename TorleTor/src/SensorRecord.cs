/*
 * Turns a 13-byte sensor frame, given as a string or a byte array, into a SensorRecord. Strings
 * become bytes through code page 1252 first. Both paths end in ParseRecord, which reads a command
 * byte, two four-byte little-endian numbers and a scan state at fixed positions. The TryParse
 * overloads wrap Parse and report any failure as false with a null result.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using TorleTor.Enum;

namespace TorleTor
{
    public class SensorRecord : Record
    {
        #region Memebers
        private byte _command;
        private int _size;
        private int _param;
        private ScanState _scanState;
        #endregion

        #region Properties
        public byte Command
        {
            get => _command;
            set => _command = value;
        }

        public int Size
        {
            get => _size;
            set => _size = value;
        }

        public int Param
        {
            get => _param;
            set => _param = value;
        }

        public ScanState ScanState
        {
            get => _scanState;
            set => _scanState = value;
        }

        /// <summary>
        /// Another name for Size; both read and write the same field.
        /// </summary>
        public int Quality
        {
            get => Size;
            set => Size = value;
        }
        #endregion

        #region Utility functions
        public static SensorRecord Parse(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                throw new InvalidRecordException(s);
            }

            var data = Encoding.GetEncoding(1252).GetBytes(s);

            if (data.Length > 13)
            {
                //aggregated records
                var parsedData = new SensorRecord[data.Length / 13];
                var temp = new byte[13];
                for (int i = 0; i < data.Length / 13; i++)
                {
                    Array.Copy(data, i * 13, temp, 0, 13);
                    parsedData[i] = ParseRecord(temp);
                }
            }

            // The returned record is read from the start of the buffer, whatever its length.
            return ParseRecord(data);
        }

        /// <summary>
        /// Arrays shorter than 11 bytes pass this check but fail in ParseRecord and surface as
        /// InvalidDataInRecordException.
        /// </summary>
        public static SensorRecord Parse(byte[] s)
        {
            if (s == null || s.Length == 0)
            {
                throw new InvalidRecordException("");
            }

            return ParseRecord(s);
        }


        /// <summary>
        /// Byte 1 is the command, bytes 2 to 5 and 6 to 9 are little-endian numbers, and byte 10 is
        /// the scan state. Example: bytes 2 to 5 of 10 00 00 00 give the hex string 00000010, so
        /// Param is 16, while ID, which reads the same digits as decimal, is 10.
        /// </summary>
        private static SensorRecord ParseRecord(byte[] sArray)
        {
            #region With Exception
            try
            {
                var result = new SensorRecord();
                result.Command = sArray[1];

                // When the hex digits contain A to F, or overflow as decimal, the exception is
                // swallowed and ID is not assigned.
                try
                {
                    result.ID = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 5));
                }
                catch (Exception)
                {
                }

                // Eight hex digits from 80000000 upward come out negative, because Convert.ToInt32
                // with base 16 reads them as two's complement.
                result.Param = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 5), 16);
                result.Size = Convert.ToInt32(ReverseBytesOrderAndConvertToHexString(sArray, 9), 16);
                result.ScanState = (ScanState)sArray[10];
                return result;
            }
            catch
            {
                throw new InvalidDataInRecordException(Encoding.ASCII.GetString(sArray));
            }
            #endregion
        }

        /// <summary>
        /// Reads the four bytes from index down to index - 3 and writes each as two uppercase hex
        /// digits, so a little-endian value becomes big-endian hex. Example: bytes 2 to 5 of 01 02
        /// 03 04 with index 5 give 04030201.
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


        public static bool TryParse(string s, out SensorRecord result)
        {
            result = new SensorRecord();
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

        public static bool TryParse(byte[] s, out SensorRecord result)
        {
            result = new SensorRecord();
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
