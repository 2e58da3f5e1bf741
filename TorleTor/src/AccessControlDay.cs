/*
 * Holds four time ranges, one per AccessControlDaySection, chosen by casting the section to a byte
 * index, so section values must be 0 to 3.
 */
using System;

namespace TorleTor
{
    public class AccessControlDay
    {
        private readonly TimeRange[] _timeRanges = new TimeRange[4];

        public AccessControlDay()
        {
            for (int i = 0; i < _timeRanges.Length; i++)
            {
                _timeRanges[i] = new TimeRange();
                // Each range starts empty, with Start and End both at the creation time.
                _timeRanges[i].Start = _timeRanges[i].End = DateTime.Now;
            }
        }

        public TimeRange this[AccessControlDaySection section]
        {
            get { return _timeRanges[(byte)section]; }
            set { _timeRanges[(byte)section] = value; }
        }
    } 
}
