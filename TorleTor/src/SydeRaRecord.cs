/*
 * Parses two kinds of text packets from a card device: a card packet with type, credit and hit
 * time, and a transaction packet with raw provider bytes. Both share a 0x01 header, a device
 * address character, a 16-digit hex card id and an XOR checksum. The Try methods return false with
 * a null result on any exception, and Equals with GetHashCode gives value equality on the decoded
 * fields.
 */
using System;
using System.Globalization;

namespace TorleTor
{
    public class SydeRaRecord
    {
        public ulong ID { get; set; }
        public short TRTAddress { get; set; }
        public DateTime HitDate { get; set; }
        public SydeRaCardType CardType { get; set; }
        public ulong Credit { get; set; }
        
        public byte[] TranscationProvData { get; set; }

        /// <exception cref="Exception">
        ///     Bad format in data.
        /// </exception>
        public static SydeRaRecord ParseCardPacket(string data)
        {
			// Header or checksum failures throw InvalidRecordException directly; every later
			// failure, the zero-id check included, is rethrown from the catch as
			// InvalidDataInRecordException.
			if (!data.StartsWith(char.ConvertFromUtf32(0x1) + char.ConvertFromUtf32(0x1)))
				throw new InvalidRecordException(data);
        	if (!IsValidRec(data.Substring(3, data.Length - 4)))
        		throw new InvalidRecordException(data);
  
        	try
            {
                // Character 3 is taken as the device address by its code, and characters 4 to 19
                // are the card id in hex; a zero id is rejected.
                var result = new SydeRaRecord{TRTAddress = (short)data[3], ID = Convert.ToUInt64(data.Substring(4, 16), 16)};
            	if (result.ID == 0)
                    throw new InvalidRecordException(data);
                result.CardType = (SydeRaCardType) Convert.ToByte(data.Substring(20, 2), 16);
                // Credit is four hex bytes, least significant first, from position 22; "E8030000"
                // gives 0xE8 + (0x03 << 8), which is 1000.
                result.Credit = Convert.ToUInt64(data.Substring(22, 2), 16) +
                                (Convert.ToUInt64(data.Substring(24, 2), 16) << 8) +
                                (Convert.ToUInt64(data.Substring(26, 2), 16) << 16) +
                                (Convert.ToUInt64(data.Substring(28, 2), 16) << 24);
                short month = Convert.ToInt16(data.Substring(30, 2));
                short day = Convert.ToInt16(data.Substring(32, 2));
                short hour = Convert.ToInt16(data.Substring(34, 2));
                short minute = Convert.ToInt16(data.Substring(36, 2));
                // The packet carries month, day, hour and minute only, so the year is the current
                // Persian year from the system clock.
                int Year = new PersianCalendar().GetYear(DateTime.Now);
                result.HitDate = new PersianCalendar().ToDateTime(Year, month, day, hour, minute, 0, 0);
                return result;
            }
            catch
            {
                throw new InvalidDataInRecordException(data);
            }
        }

        public static bool TryParseCardPacket(string data, out SydeRaRecord result)
        {
			try
			{
				result = ParseCardPacket(data);
			}
			catch (Exception)
			{
				result = null;
				return false;
			}
			return true;
        }

		/// <summary>
		/// The checksum character must equal the XOR of the preceding ones, except that a result of
		/// 0, 10 or 13 is raised by 64, so the expected checksum is never NUL, LF or CR; a sum of
		/// 13 expects character 77, the letter M.
		/// </summary>
		private static bool IsValidRec(string rec)
		{
			int actualChecSum = rec[rec.Length - 1];
			int sum = 0;
			for (int i = 0; i < rec.Length - 1; i++)
				sum ^= rec[i];
			if (sum == 10 || sum == 13 || sum == 0)
				sum += 64;
			return (sum == actualChecSum);
		}

        /// <exception cref="Exception">
        ///     Bad format in data.
        /// </exception>
        public static SydeRaRecord ParseDecPacket(string data)
        {
			if (!data.StartsWith(char.ConvertFromUtf32(0x1) + char.ConvertFromUtf32(0x1)))
				throw new InvalidRecordException(data);
        	if (!IsValidRec(data.Substring(3, data.Length - 4)))
        		throw new InvalidRecordException(data);
  			try
            {
			    var result = new SydeRaRecord {TRTAddress = (short)data[3], ID = Convert.ToUInt64(data.Substring(4, 16), 16)};
                if (result.ID == 0)
                    throw new InvalidRecordException(data);

                result.CardType = (SydeRaCardType) Convert.ToByte(data.Substring(20, 2), 16);
				// CityWay carries 33 provider bytes and CityPay 45; any other card type leaves the
				// array null, so the loop throws and the packet is reported as
				// InvalidDataInRecordException.
				switch (result.CardType)
				{
					case SydeRaCardType.CityWay:
						result.TranscationProvData = new byte[33];
						break;
					case SydeRaCardType.CityPay:
						result.TranscationProvData = new byte[45];
						break;
				}
				for (int i = 0; i < result.TranscationProvData.Length; i++)
                {
					// Each byte is two hex characters from position 22, so CityWay reads
					// characters 22 to 87.
					result.TranscationProvData[i] = Convert.ToByte(data.Substring(22 + i*2, 2), 16);
				}
				return result;
            }
            catch
            {
                throw new InvalidDataInRecordException(data);
            }
        }

        public static bool TryParseDecPacket(string data, out SydeRaRecord result)
        {
            try
            {
                result = ParseDecPacket(data);
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return true;
        }

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			if (obj.GetType() != typeof(SydeRaRecord))
				return false;
			return Equals((SydeRaRecord)obj);
		}

    	/// <summary>
    	/// Compares id, card type, credit, provider bytes element by element and address; HitDate
    	/// is not compared, and two null byte arrays count as equal.
    	/// </summary>
    	public bool Equals(SydeRaRecord other)
		{
			if (other == null)
				return false;
			if (ReferenceEquals(this, other))
				return true;

			if (other.ID != ID)
				return false;
			if (other.CardType != CardType)
				return false;
			if (other.Credit != Credit)
				return false;
        	if (TranscationProvData == null && other.TranscationProvData != null)
        		return false;
			if (TranscationProvData != null && other.TranscationProvData == null)
				return false;
			if (TranscationProvData != null && other.TranscationProvData != null)
			{
				if (TranscationProvData.Length != other.TranscationProvData.Length)
					return false;
				for (int i = 0; i < other.TranscationProvData.Length; i++)
				{
					if (TranscationProvData[i] != other.TranscationProvData[i])
						return false;
				}
			}
			if (other.TRTAddress != TRTAddress)
				return false;
			return true;
		}

		public override int GetHashCode()
        {
        	return (ID.GetHashCode()*397) ^ CardType.GetHashCode();
        }
    }
}
