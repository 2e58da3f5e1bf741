/*
 * Models a time zone as an index, a holiday table index and ten AccessControlDay entries chosen by
 * AccessControlDayType. Parse decodes its bytes by walking every day type and, within it, every
 * day section, writing a start and end time into each range; TryParse reports any failure as false
 * with a null result.
 */
using System;

namespace TorleTor
{
    public class AccessControlTimeZone
    {
        public byte Index { get; set; }

        public AccessControlDay this[AccessControlDayType day]
        {
            get { return _days[(byte)day]; }
            set { _days[(byte)day] = value; }
        }

        public byte HolidayTableIndex { get; set; }

        private readonly AccessControlDay[] _days = new AccessControlDay[10];

		public AccessControlTimeZone() : this((byte) 0, (byte) 0)
		{
		}

        public AccessControlTimeZone(byte index, byte holidayTableIndex)
        {
			Index = index;
        	HolidayTableIndex = holidayTableIndex;
			for (int i = 0; i < _days.Length; i++)
            {
                _days[i] = new AccessControlDay();
            }
        }

        /// <summary>
        /// Layout: byte 0 is the index, then four bytes per day and section (start hour, start
        /// minute, end hour, end minute) in enum order, then one holiday table index byte after the
        /// last range.
        /// </summary>
        public static AccessControlTimeZone Parse(byte[] data)
        {
            var result = new AccessControlTimeZone
            {
                Index = Convert.ToByte(Hdlc.BytesToInt16(data, 0, 1))
            };
            int index = 1;
			// Captured once, so every range carries the same date, today's, with seconds at zero;
			// an hour above 23 or a minute above 59 makes the DateTime constructor throw.
			var now = System.DateTime.Now;
			foreach (AccessControlDayType dayValue in System.Enum.GetValues(typeof(AccessControlDayType)))
			{
				foreach (AccessControlDaySection section in System.Enum.GetValues(typeof(AccessControlDaySection)))
				{
					result[dayValue][section].Start = new DateTime(now.Year, now.Month, now.Day,
					                                               Convert.ToByte(Hdlc.BytesToInt16(data, index, 1)),
					                                               Convert.ToByte(Hdlc.BytesToInt16(data, index + 1, 1)),
					                                               0);
					result[dayValue][section].End = new DateTime(now.Year, now.Month, now.Day,
					                                             Convert.ToByte(Hdlc.BytesToInt16(data, index + 2, 1)),
					                                             Convert.ToByte(Hdlc.BytesToInt16(data, index + 3, 1)),
					                                             0);
					index += 4;
				}  
			}
			result.HolidayTableIndex = Convert.ToByte(Hdlc.BytesToInt16(data, index, 1));
			return result;
        }

        public static bool TryParse(byte[] data, out AccessControlTimeZone result)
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
}
