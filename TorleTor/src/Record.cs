/*
 * Base for device records: an ID, a timestamp and the raw text it came from. Equality uses only
 * the ID and the timestamp, and RawData plays no part.
 */
using System;

namespace TorleTor
{
    [Serializable]
    public class Record
    {
        private long _id;
        private DateTime _dateTime;

        public string RawData { get; set; }

        public long ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public DateTime DateTime
        {
            get { return _dateTime; }
            set { _dateTime = value; }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // This exact type check means a subclass instance such as ClockRecord never equals
            // anything through this override, even with the same ID and time. The typed
            // Equals(Record) has no such check.
            if (obj.GetType() != typeof (Record)) return false;
            return Equals((Record) obj);
        }

        public bool Equals(Record other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return other._id == _id && other._dateTime.Equals(_dateTime);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 mixes the ID hash before it is XORed with the time's hash,
                // and unchecked lets the product wrap.
                return (_id.GetHashCode()*397) ^ _dateTime.GetHashCode();
            }
        }
    }
}
