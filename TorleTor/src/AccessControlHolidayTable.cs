/*
 * Decodes a holiday table from bytes into an index and a 12-slot array of months, each with 32 day
 * entries. Parse fills every entry from a 2-bit field through the month and day indexers, and
 * TryParse turns any exception, such as one from too short an array, into false with a null
 * result.
 */
using System;

namespace TorleTor
{
    public class AccessControlHolidayTable
    {
        public byte Index { get; set; }

        private readonly AccessControlHolidayMonth[] _months = new AccessControlHolidayMonth[12];

        public AccessControlHolidayTable()
        {
            for (int i = 0; i < _months.Length; i++)
            {
                _months[i] = new AccessControlHolidayMonth();
            }
        }

        public AccessControlHolidayMonth this[AccessControlMonthType month]
        {
            get { return _months[(byte)month]; }
            set { _months[(byte)month] = value; }
        }

        /// <summary>
        /// Byte 0 is the table index; then each month, in the numeric order of
        /// AccessControlMonthType, takes 8 bytes of four day entries each, so days 0 to 31 come
        /// from 32 two-bit fields.
        /// </summary>
        public static AccessControlHolidayTable Parse(byte[] data)
        {
            var result = new AccessControlHolidayTable
            {
                Index = Convert.ToByte(Hdlc.BytesToInt16(data, 0, 1))
            };
            var index = 1;
            foreach (AccessControlMonthType monthValue in System.Enum.GetValues(typeof(AccessControlMonthType)))
            {
                for (int i = 0; i < 32; i += 4)
                {
                    byte current = data[index];
                    // The highest bit pair comes first: 0x1B, binary 00 01 10 11, gives days i to
                    // i+3 the values 0, 1, 2 and 3.
                    result[monthValue][(byte)(i + 0)] = (AccessControlHolidayType)((current >> (3 * 2)) & 3);
                    result[monthValue][(byte)(i + 1)] = (AccessControlHolidayType)((current >> (2 * 2)) & 3);
                    result[monthValue][(byte)(i + 2)] = (AccessControlHolidayType)((current >> (1 * 2)) & 3);
                    result[monthValue][(byte)(i + 3)] = (AccessControlHolidayType)((current >> (0 * 2)) & 3);
                    index += 1;
                }
            }
            return result;
        }

        public static bool TryParse(byte[] data, out AccessControlHolidayTable result)
        {
            result = null;
            try
            {
                result = Parse(data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class AccessControlHolidayMonth
    {
        private readonly AccessControlHolidayType[] _days = new AccessControlHolidayType[32];

        /// <summary>
        /// Indexes above 31 are clamped to 31, so reading or writing day 40 uses day 31.
        /// </summary>
        public AccessControlHolidayType this[byte dayIndex]
        {
            get
            {
                if (dayIndex < 0)
                    dayIndex = 0;
                else if (dayIndex > 31) 
                    dayIndex = 31;
                return _days[dayIndex];
            }
            set
            {
                if (dayIndex < 0)
                    dayIndex = 0;
                else if (dayIndex > 31) 
                    dayIndex = 31;
                _days[dayIndex] = value;
            }
        }
    }
}
