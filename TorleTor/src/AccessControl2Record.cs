/*
 * Decodes a binary access control log entry into a timestamp, record type, ID and set of active
 * modules, and formats it as text. TryParse wraps the private Parse so that any decoding
 * exception, such as one from an array shorter than 14 bytes, becomes a false result with a null
 * record.
 */
using System;

namespace TorleTor
{
    public class AccessControl2Record : Record
    {
        public AccessControl2RecordType RecordType { get; set; }
        public AccessControl2RecordActiveModules ActiveModules { get; set; }

        public AccessControl2Record()
        {
        }

        public AccessControl2Record(AccessControl2RecordType recordType)
        {
            RecordType = recordType;
        }

        /// <summary>
        /// Reads a fixed layout: bytes 0 to 6 are the timestamp, byte 7 the record type, bytes 8 to
        /// 12 the 5-byte ID and byte 13 a bit mask of modules.
        /// </summary>
        private static AccessControl2Record Parse(byte[] data)
        {
            var result = new AccessControl2Record
                             {
                                 DateTime = Hdlc.BytesToDateTime(data, 0, 7),
                                 RecordType =
                                     (AccessControl2RecordType) ((byte) data[7]),
                                 ID = Hdlc.BytesToInt64(data, 8, 5),
                                 ActiveModules = AccessControl2RecordActiveModules.None
                             };

            // Only bits 0x01, 0x04, 0x10 and 0x40 map to modules, and other bits are ignored; for
            // example 0x05 gives Card and Finger.
            if ((data[13] & 0x01) == 0x01)
                result.ActiveModules |= AccessControl2RecordActiveModules.Card;

            if ((data[13] & 0x04) == 0x04)
                result.ActiveModules |= AccessControl2RecordActiveModules.Finger;

            if ((data[13] & 0x10) == 0x10)
                result.ActiveModules |= AccessControl2RecordActiveModules.Pin;

            if ((data[13] & 0x40) == 0x40)
                result.ActiveModules |= AccessControl2RecordActiveModules.Camera;
            
            return result;
        }

        public static bool TryParse(byte[] data, out AccessControl2Record result)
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

        public override string ToString()
        {
            return string.Format("Id:{0} DateTime:{1:yyyyy/MM/dd HH:mm:ss}, Type:{2}, ActiveModules:{3}",
                                 ID,
                                 DateTime,
                                 RecordType,
                                 ActiveModules);
        }
    }
}
