/*
 * Reads a tagged text charge record into a ParkometerChargeRecord. Parse takes the date after "D:"
 * and the time after "T:" at fixed offsets. It then reads ID, SellerId, ChargeValue and OldValue
 * as the text between the tags S:, M:, CC:, L: and #, each searched from the previous one, and
 * converts Persian-range years with PersianCalendar. TryParse turns Parse's exception into a false
 * result, and ToString prints the fields back.
 */
using System;
using System.Globalization;

namespace TorleTor
{
    public class ParkometerChargeRecord : Record
    {
        private long _chargeCardId;
        private long _sellerId;
        private long _chargeValue;
        private long _oldValue;
        public long SellerId { get { return _sellerId; } set { _sellerId = value; } }
        public long ChargeValue { get { return _chargeValue; } set { _chargeValue = value; } }
        public long OldValue { get { return _oldValue; } set { _oldValue = value; } }

        /// <summary>
        /// The XOR of all characters but the last is compared with the last character's low byte,
        /// with no shift of special values as the clock record check has.
        /// </summary>
        private static bool IsValidRec(string ARec)
        {
            int chk_rec = (byte)ARec[ARec.Length - 1];
            int chk_rec_calc = 0x0;
            for (int i = 0; i < ARec.Length - 1; i++)
                chk_rec_calc ^= ARec[i];

            return chk_rec_calc == chk_rec;
        }

        public static ParkometerChargeRecord Parse(string data)
        {
            try
            {
                var result = new ParkometerChargeRecord();
                result.RawData = data;
                
                // Date digits sit at fixed offsets after "D:": year 2–5, month 7–8, day 10–11. One
                // separator character of any kind is skipped before month and before day, as in
                // D:yyyy?MM?dd.
                int index1 = data.IndexOf( "D:");
                int year = Convert.ToInt16(data.Substring(index1 + 2, 4));
                int month = Convert.ToInt16(data.Substring(index1 + 7, 2));
                int day = Convert.ToInt16(data.Substring(index1 + 10, 2));

                index1 = data.IndexOf("T:");
                int hour = Convert.ToInt16(data.Substring(index1 + 2, 2));
                int minute = Convert.ToInt16(data.Substring(index1 + 5, 2));
                int second = Convert.ToInt16(data.Substring(index1 + 8, 2));
                // Each tag search starts at the previous tag, so fields must come in the order S:,
                // M:, CC:, L:, #. "S:123M:45CC:900L:100#" gives ID 123, SellerId 45, ChargeValue
                // 900 and OldValue 100.
                index1 = data.IndexOf("S:");
                int index2 = data.IndexOf("M:",index1);
                result.ID = Convert.ToInt64(data.Substring(index1 + 2, index2 - index1 - 2));
                index1 = index2;
                index2 = data.IndexOf("CC:", index1);
                result.SellerId = Convert.ToInt64(data.Substring(index1 + 2, index2 - index1 - 2));
                index1 = index2;
                index2 = data.IndexOf("L:", index1);
                // "CC:" is three characters, so this field starts 3 past its tag instead of 2.
                result.ChargeValue = Convert.ToInt64(data.Substring(index1 + 3, index2 - index1 - 3));
                index1 = index2;
                index2 = data.IndexOf("#", index1);
                result.OldValue= Convert.ToInt64(data.Substring(index1 + 2, index2 - index1 - 2));

                // Years 71 to 1499 are taken as Persian, and those below 1300 get 1300 added, so
                // 98 becomes 1398. A year of 1500 or more is built with DateTime.
                if (year < 1500 && year > 70)
                {
                    if (year < 1300) year += 1300;
                    var persianCalendar = new PersianCalendar();
                    result.DateTime = persianCalendar.ToDateTime(year, month,
                        day, hour, minute, second, 0);
                }
                else
                {
                    result.DateTime = new DateTime(year, month, day, hour, minute, second, 0);
                }

                return result;
            }
            catch
            {
                throw new InvalidDataInRecordException(data);
            }
        }

        /// <summary>
        /// Returns false with a null result whenever Parse throws.
        /// </summary>
        public static bool TryParse(string data, out ParkometerChargeRecord result)
        {
            try
            {
                result = Parse(data);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            return "Ticket Id:" + ID.ToString() + ", Seller Id:" + this.SellerId.ToString() + ",Charge Value :" + ChargeValue.ToString()
                + ",Old Value :"+OldValue.ToString() +
                ",DateTime:" + DateTime.ToString("yyyy/MM/dd,hh:mm:ss");
        }
    }
}
