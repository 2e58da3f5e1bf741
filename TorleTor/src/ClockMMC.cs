/*
 * Parses the base MMC record text into a BusMMCRecord; GetRecord returns its text, or an empty
 * string when parsing fails.
 */
namespace TorleTor
{
    public class ClockMMC : MMC
    {
        public override string GetRecord()
        {
            var busMmcRec = GetClockMMCRecord();
            if (busMmcRec != null)
                return busMmcRec.ToString();
            return string.Empty;
        }

        public BusMMCRecord GetClockMMCRecord()
        {
            BusMMCRecord busMmcRec;
            // Returns null when parsing fails.
            return BusMMCRecord.TryParse(base.GetRecord(), out busMmcRec) ? busMmcRec : null;
        }
    }
}
