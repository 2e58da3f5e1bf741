/*
 * Parses the base MMC record text into a BusMMCRecord; GetRecord returns its string form, or an
 * empty string when parsing fails.
 */
namespace TorleTor
{
    public class BusMMC : MMC
    {
          public override string GetRecord()
          {
              BusMMCRecord busMmcRec = GetBusRecord();
              
              if (busMmcRec != null)
                  return busMmcRec.ToString();
              
              return string.Empty;
          }
          public BusMMCRecord GetBusRecord()
          {
              BusMMCRecord busMmcRec;
              // Returns null when the base text cannot be parsed.
              return BusMMCRecord.TryParse(base.GetRecord(), out busMmcRec) ? busMmcRec : null;
          }
    }
}
