using System;

namespace TorleTor
{
    /// <summary>
    /// Daily time window for an access key. Only the time of day of Start and End is meaningful.
    /// </summary>
    public class TimeRange
    {
        /// <summary>
        /// زمان آغاز بازه عملکرد
        /// </summary>
        public DateTime Start
        {
            get;
            set;
        }

        /// <summary>
        /// زمان پایان بازه عملکرد
        /// </summary>
        public DateTime End
        {
            get;
            set;
        }
    }
}
