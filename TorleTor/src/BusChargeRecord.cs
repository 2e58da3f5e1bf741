/*
 * Parses a text record from a bus charge device into ticket id, charge card id, seller id, charge
 * value and a timestamp, keeping the input as RawData. Parse first checks a two-character 0x01
 * header and an XOR checksum, then reads fixed-position fields, turning any field error into
 * InvalidDataInRecordException. TryParse returns false for header, checksum and other plain
 * exceptions but rethrows InvalidDataInRecordException.
 */
using System;

namespace TorleTor
{
    public class BusChargeRecord : Record
    {
		static readonly string Rec_Header = char.ConvertFromUtf32(0x1) + char.ConvertFromUtf32(0x1);        
        private long _ChargeCardId;
        private long _SellerId;
		private long _ChargeValue;

        public long ChargeCardId { get { return _ChargeCardId; } set { _ChargeCardId = value; } }
        public long SellerId { get { return _SellerId; } set { _SellerId = value; } }
		public long ChargeValue { get { return _ChargeValue; } set { _ChargeValue = value; } }

		/// <summary>
		/// The last character must equal the XOR of all characters before it; for "AB" the checksum
		/// is 0x41 ^ 0x42, which is 0x03.
		/// </summary>
		private static bool IsValidRec(string ARec)
		{
			int actualCheckSum = ARec[ARec.Length - 1];
			int sum = 0;
			for (int i = 0; i < ARec.Length - 1; i++)
				sum ^= ARec[i];
			return (sum == actualCheckSum);
		}

        /// <exception cref="Exception">
        ///     s lacks the record header or has a bad checksum.
        /// </exception>
        /// <exception cref="InvalidDataInRecordException">
        ///     s is not a valid bus charge record.
        /// </exception>
        public static BusChargeRecord Parse(string s)
        {

            if (!s.StartsWith(Rec_Header))
                throw new Exception("Invalid record");
            // The checked span skips the first three characters and the final one, so the checksum
            // sits second to last in s.
            if (!IsValidRec(s.Substring(3, s.Length - 4)))
                throw new Exception("Invalid record");
            try
            {
                BusChargeRecord result = new BusChargeRecord();
                result.RawData = s;
                // Decimal fields of 8 characters each at positions 3, 11 and 19 hold the ticket,
                // charge card and seller ids.
                result.ID = Convert.ToInt64(s.Substring(3, 8));
                result.ChargeCardId = Convert.ToInt64(s.Substring(11, 8));
                result.SellerId = Convert.ToInt64(s.Substring(19, 8));
                string temp = string.Empty;
                for (int i = 0; i < 8; i++)
                {
                    temp += s[i + 27];
                }
                // The charge value is 8 hex characters from position 27, so "000003E8" gives 1000.
                result.ChargeValue = Convert.ToInt64(temp, 16);

                // Year, month, day, hour and minute are two decimal digits each from position 35;
                // a year of 95 becomes Persian 1395 and 02 becomes Persian 1402.
                int year = Convert.ToInt16(s.Substring(35, 2));
                int month = Convert.ToInt16(s.Substring(37, 2));
                int day = Convert.ToInt16(s.Substring(39, 2));
                int hour = Convert.ToInt16(s.Substring(41, 2));
                int minute = Convert.ToInt16(s.Substring(43, 2));
                // Two-digit Persian years 00 to 70 are 1400 to 1470.
                if (year <= 70) year += 1400;
                if (year < 1500 && year > 70)
                {
                    if (year < 1300)
                    {
                        year += 1300;
                    }
                    System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
                    result.DateTime = pc.ToDateTime(year, month, day, hour, minute, 0, 0);
                }
                else
                {
                    result.DateTime = new DateTime(year, month, day, hour, minute, 0, 0);
                }


                return result;
            }
            catch
            {
                throw new InvalidDataInRecordException(s);
            }
        }


        /// <exception cref="InvalidDataInRecordException">
        ///     s is not a valid bus charge record.
        /// </exception>
        public static bool TryParse(string s, out BusChargeRecord result)
        {
            try
            {
                result = Parse(s);
            }
            catch (InvalidDataInRecordException di)
            {
                // Field errors leave TryParse as a new InvalidDataInRecordException rather than a
                // false result.
                throw new InvalidDataInRecordException(di.Data["RecordRawData"].ToString());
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
            return
                "Ticket Id:" + ID.ToString()
                + ",Charge Card Id:" + ChargeCardId.ToString()
                + ", Seller Id:" + SellerId.ToString()
                + ",Charge Value :" + ChargeValue.ToString()
                + ",DateTime:" + DateTime.ToString("yy/MM/dd,hh:mm");
        }
    }
}
