/*
 * Holds start and end DayOfWeekPersian values; SetDateTimeRange reads each from a single digit, at
 * string offsets 2 and 11.
 */
namespace TorleTor
{
    public class DayOfWeekRange
    {
        private DayOfWeekPersian _end;
        private DayOfWeekPersian _start;

        public DayOfWeekPersian Start
        {
            get { return _start; }
            set { _start = value; }
        }

        public DayOfWeekPersian End
        {
            get { return _end; }
            set { _end = value; }
        }
    }
}
