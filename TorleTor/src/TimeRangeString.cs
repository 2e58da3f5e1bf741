/*
 * Holds a begin and end time as plain strings with an enable flag; the two-argument constructor
 * makes an enabled range by chaining to the three-argument one.
 */
namespace TorleTor
{
    public class TimeRangeString
    {
        public bool Enable { get; set; }
        public string BeginTime { get; set; }
        public string EndTime { get; set; }

        public TimeRangeString(bool enable, string beginTime, string endTime)
        {
            Enable = enable;
            BeginTime = beginTime;
            EndTime = endTime;
        }
        public TimeRangeString(string beginTime, string endTime):this(true, beginTime, endTime)
        {
        }
    }
}
