/*
 * Holds start and end DateTimes; SetDateTimeRange fills both, putting End in the next year when
 * its month precedes Start's.
 */
using System;

namespace TorleTor
{
    public class DateRange
    {
        private DateTime _end;
        private DateTime _start;

        public DateTime End
        {
            get { return _end; }
            set { _end = value; }
        }

        public DateTime Start
        {
            get { return _start; }
            set { _start = value; }
        }
    }
}
