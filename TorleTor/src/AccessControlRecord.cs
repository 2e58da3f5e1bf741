/*
 * Parses a fixed-layout access-control text record into an ID, a status code and a timestamp in
 * the current year. TryParse wraps Parse and turns most failures into a false result.
 */
using System;

namespace TorleTor
{
    public class AccessControlRecord : Record
    {
        private int _StatusData;
        private string _badRecord;



        public string BadRecord
        {
            get { return _badRecord; }
            set { _badRecord = value; }
        }

        public int Status
        {
            get { return _StatusData; }
            set { _StatusData = value; }
        }

        public static AccessControlRecord Parse(string s)
        {
            var result = new AccessControlRecord();

            

            // Needs 19 characters: 8 for the ID, 3 for the status, then month, day, hour and
            // minute as two digits each. Shorter input gives null, not an exception.
            if (s.Length < 19)
                return null;
            
            result.ID = Convert.ToInt64(AccessControl.ConvertAccessID(s.Substring(0, 8)));
            result.Status = Convert.ToInt32(s.Substring(8, 3));

            int month = Convert.ToInt16(s.Substring(11, 2));
            int day = Convert.ToInt16(s.Substring(13, 2));
            int hour = Convert.ToInt16(s.Substring(15, 2));
            int minute = Convert.ToInt16(s.Substring(17, 2));

            // The record carries no year, so the current local year is used.
            result.DateTime = new DateTime(DateTime.Now.Year, month, day, hour, minute, 0, 0);

            return result;
        }

        public static bool TryParse(string s, out AccessControlRecord result)
        {
            result = new AccessControlRecord();
            try
            {
                result = Parse(s);
            }
            catch (MoreThanOneRecordException)
            {
                // MoreThanOneRecordException still reaches the caller; any other exception gives
                // false with a null result.
                throw;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            return result != null;
        }
    }
}
