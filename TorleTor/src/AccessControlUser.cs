/*
 * Holds one access control user, with a card code, password, validity window and time zone id, and
 * decodes it from a fixed 24-byte layout. TryParse returns false with a null result when Parse
 * throws for any reason.
 */
using System;

namespace TorleTor
{
    public class AccessControlUser
    {
        public short Index { get; set; }
        public long Code { get; set; }
        public int Password { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidUntil { get; set; }
        public int TimeZoneId { get; set; }

        public AccessControlUser()
        {
            
        }

        public AccessControlUser(short index, long code, int password, DateTime validFrom, DateTime validUntil, int timeZoneId)
        {
            Index = index;
            Code = code;
            Password = password;
            ValidFrom = validFrom;
            ValidUntil = validUntil;
            TimeZoneId = timeZoneId;
        }

        /// <summary>
        /// Offsets are 0 to 1 Index, 2 to 6 Code, 7 to 10 Password, 11 to 16 ValidFrom, 17 to 22
        /// ValidUntil and 23 TimeZoneId, so the array needs at least 24 bytes.
        /// </summary>
        public static AccessControlUser Parse(byte[] data)
        {
            return new AccessControlUser
                       {
                           Index = Hdlc.BytesToInt16(data, 0, 2),
                           Code = Hdlc.BytesToInt64(data, 2, 5),
                           Password = Hdlc.BytesToInt32(data, 7, 4),
                           ValidFrom = Hdlc.BytesToDateTime(data, 11, 6),
                           ValidUntil = Hdlc.BytesToDateTime(data, 17, 6),
                           TimeZoneId = Hdlc.BytesToInt32(data, 23, 1)
                       };
        }

        public static bool TryParse(byte[] data, out AccessControlUser result)
        {
            result = null;
            try
            {
                result = Parse(data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
