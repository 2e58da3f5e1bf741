using System;

namespace TorleTor
{
    public class AccessControlKey
    {

        #region Private Fields

        private DateRange _dateRange;
        private TimeRange _timeRange;
        private DayOfWeekRange _dayOfWeekRange;

        #endregion

        #region Constructor

        public AccessControlKey(int id, DateRange dateRange, TimeRange timeRange, DayOfWeekRange dayOfWeekRange)
        {
            ID = id;
            _dateRange = dateRange;
            _timeRange = timeRange;
            _dayOfWeekRange = dayOfWeekRange;
        }

        /// <summary>
        /// تنظیم نحوه ورود به کلید دستیابی
        /// </summary>
        /// <param name="id">اندیس کلید مورد نظر</param>
        /// <param name="startMonth">ماه آغازین محدوده زمانی ورود</param>
        /// <param name="startDay">روز آغازین محدوده زمانی ورود</param>
        /// <param name="endMonth">ماه پایانی محدوده زمانی ورود</param>
        /// <param name="endDay">روز پایانی محدوده زمانی ورود</param>
        /// <param name="startHour">ساعت آغازین ورود</param>
        /// <param name="startMinute">دقیقه آغازین ورود</param>
        /// <param name="endHour">ساعت پایانی ورود</param>
        /// <param name="endMinute">دقیقه پایانی ورود</param>
        /// <param name="startDayOfWeek">روز هفته آغازین محدوده ورود به دستگاه</param>
        /// <param name="endDayOfWeek">روز هفته پایانی محدوده ورود به دستگاه</param>
        public AccessControlKey(int id,
            byte startMonth, byte startDay, byte endMonth, byte endDay,
            byte startHour, byte startMinute, byte endHour, byte endMinute,
            DayOfWeekPersian startDayOfWeek, DayOfWeekPersian endDayOfWeek)
        {
            ID = id;
            // Packs the fields into the same 18-character layout that SetDateTimeRange parses. For
            // example, Jan 15 08:30 (weekday 2) to Dec 31 17:00 (weekday 6) becomes
            // "012150830126311700". Each weekday takes exactly one character.
            SetDateTimeRange(
                startMonth.ToString("00") +
                (byte)startDayOfWeek +
                startDay.ToString("00") +
                startHour.ToString("00") +
                startMinute.ToString("00") +
                endMonth.ToString("00") +
                ((byte)endDayOfWeek).ToString("0") +
                endDay.ToString("00") +
                endHour.ToString("00") +
                endMinute.ToString("00"));
        }

        public AccessControlKey()
        {
        }

        #endregion

        #region Public Property

        /// <summary>
        /// اندیس کلید مورد نظر
        /// </summary>
        public int ID
        {
            get;
            set;
        }

        /// <summary>
        /// محدوده تاریخ استفاده کلید دستیابی
        /// </summary>
        public DateRange DateRange
        {
            get { return _dateRange; }
            set { _dateRange = value; }
        }

        /// <summary>
        /// محدوده زمانی استفاده کلید دستیابی
        /// </summary>
        public TimeRange TimeRange
        {
            get { return _timeRange; }
            set { _timeRange = value; }
        }

        /// <summary>
        /// محدوده روزهای هفته استفاده کلید دستیابی
        /// </summary>
        public DayOfWeekRange DayOfWeekRange
        {
            get { return _dayOfWeekRange; }
            set { _dayOfWeekRange = value; }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// تنظیم اطلاعات مربوط به کلید دستیابی خوانده شده از دستگاه
        /// </summary>
        /// <param name="dataString">رشته اطلاعات کلید دستیابی</param>
        public void SetDateTimeRange(string dataString)
        {
            // Fixed-width layout: 0-1 start month, 2 start weekday, 3-4 start day, 5-6 start hour,
            // 7-8 start minute, 9-10 end month, 11 end weekday, 12-13 end day, 14-15 end hour,
            // 16-17 end minute. The string carries no year, so the current year is used. Strings
            // shorter than 18 characters, non-digits or impossible dates throw.
            int currentYear = DateTime.Now.Year;
            byte startDateMonth = Convert.ToByte(dataString.Substring(0, 2));
            byte startDateDay = Convert.ToByte(dataString.Substring(3, 2));
            byte endDateMonth = Convert.ToByte(dataString.Substring(9, 2));
            byte endDateDay = Convert.ToByte(dataString.Substring(12, 2));
            _dateRange = new DateRange
            {
                Start = new DateTime(currentYear, startDateMonth, startDateDay),
                End = new DateTime(endDateMonth < startDateMonth
                                        ? currentYear + 1
                                        : currentYear, endDateMonth, endDateDay)
            };

            // Weekday digits are cast straight to DayOfWeekPersian with no range check.
            DayOfWeekPersian startDayOfWeek = (DayOfWeekPersian)Convert.ToByte(dataString.Substring(2, 1));
            DayOfWeekPersian endDayOfWeek = (DayOfWeekPersian)Convert.ToByte(dataString.Substring(11, 1));
            _dayOfWeekRange = new DayOfWeekRange { Start = startDayOfWeek, End = endDayOfWeek };

            byte startDateHour = Convert.ToByte(dataString.Substring(5, 2));
            byte startDateMinute = Convert.ToByte(dataString.Substring(7, 2));
            byte endDateHour = Convert.ToByte(dataString.Substring(14, 2));
            byte endDateMinute = Convert.ToByte(dataString.Substring(16, 2));
            // Only hour and minute matter here. The date part is pinned to January 1 of the
            // current year so that times compare on a common day.
            _timeRange = new TimeRange
            {
                Start = new DateTime(currentYear, 1, 1, startDateHour, startDateMinute, 0),
                End = new DateTime(currentYear, 1, 1, endDateHour, endDateMinute, 0)
            };
        }

        #endregion

    }
}
