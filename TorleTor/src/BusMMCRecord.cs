/*
 * Parses a bus ticket text record into an id, a timestamp, a ticket value and a clock number,
 * keeping the input as RawData. It uses the same 0x01 header, XOR checksum and two-digit Persian
 * year handling as the charge record; TryParse gives false for header, checksum and other plain
 * exceptions but rethrows InvalidDataInRecordException.
 */
using System;

namespace TorleTor
{
	public class BusMMCRecord : Record
	{
		static readonly string Rec_Header = char.ConvertFromUtf32(0x1) + char.ConvertFromUtf32(0x1);
		private int _ClockNo;
		public int ClockNo { get { return _ClockNo; } set { _ClockNo = value; } }
		private int _TicketValue;
		public int TicketValue { get { return _TicketValue; } set { _TicketValue = value; } }

		private static bool IsValidRec(string ARec)
		{
			int actualChecSum = ARec[ARec.Length - 1];
			int sum = 0;
			for (int i = 0; i < ARec.Length - 1; i++)
				sum ^= ARec[i];
			return (sum == actualChecSum);
		}
		/// <exception cref="Exception">
		///     Str lacks the record header or has a bad checksum.
		/// </exception>
		/// <exception cref="InvalidDataInRecordException">
		///     Str is not a valid bus ticket record.
		/// </exception>
		public static BusMMCRecord Parse(string Str)
		{
			if (!Str.StartsWith(Rec_Header))
				throw new Exception("Invalid record");
			// The checksum is the XOR of the characters between the first three and the last two,
			// compared with the second to last character.
			if (!IsValidRec(Str.Substring(3, Str.Length - 4)))
				throw new Exception("Invalid record");
			try
			{
                BusMMCRecord result = new BusMMCRecord();
                result.RawData = Str;
				// The id is 8 decimal digits at position 3, followed by two-digit year, month,
				// day, hour and minute from position 11.
				result.ID = Convert.ToInt64(Str.Substring(3, 8));
				int year = Convert.ToInt16(Str.Substring(11, 2));
				int month = Convert.ToInt16(Str.Substring(13, 2));
				int day = Convert.ToInt16(Str.Substring(15, 2));
				int hour = Convert.ToInt16(Str.Substring(17, 2));
				int minute = Convert.ToInt16(Str.Substring(19, 2));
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
				// Both values are 16-bit little-endian hex: the byte at 27 is placed before the
				// byte at 25, so characters 25 to 28 reading "E803" become "03E8", which is 1000.
				// The clock number uses positions 29 to 32 the same way.
				result.TicketValue = Convert.ToInt32(Str.Substring(27, 2) + Str.Substring(25, 2), 16);
				result.ClockNo = Convert.ToInt32(Str.Substring(31, 2) + Str.Substring(29, 2), 16);
				return result;
			}
			catch
			{
				throw new InvalidDataInRecordException(Str);
			}
		}


		/// <exception cref="InvalidDataInRecordException">
		///     s is not a valid bus ticket record.
		/// </exception>
		public static bool TryParse(string s, out BusMMCRecord result)
		{
			try
			{
				result = Parse(s);
			}
			catch (InvalidDataInRecordException di)
			{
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
				"ID:" + ID.ToString()
				+ ",DateTime:" + DateTime.ToString("yy/MM/dd,hh:mm")
				+ ",TicketValue:" + TicketValue.ToString()
				+ ",ClockNo:" + ClockNo.ToString();
		}
	}
}
