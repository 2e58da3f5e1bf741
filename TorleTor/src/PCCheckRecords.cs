/*
 * Stores PCCheckRecord items shared between threads. A batch is added under a lock, and taking the
 * records for one TRTAddress removes them, so each record is handed to one caller only.
 */
using System.Collections.Generic;

namespace TorleTor
{
    public class PCCheckRecords
    {
        private readonly List<PCCheckRecord> _records = new List<PCCheckRecord>();
        private readonly object _recordsLock = new object();

        public void AddRecords(List<PCCheckRecord> records, int excludeTrtAddress)
        {
            lock (_recordsLock)
            {
                for (int i = 0; i < records.Count; i++)
                {
                    // An excludeTrtAddress of 0 keeps every record; any other value drops the
                    // records with that TRTAddress. For example, with 7, records for 3, 7 and 7
                    // add only the one for 3.
                    if ((excludeTrtAddress == 0) || (excludeTrtAddress != 0 && records[i].TRTAddress != excludeTrtAddress))
                        _records.Add(records[i]);
                }
            }
        }

        public List<PCCheckRecord> GetRecords(int trtAddress)
        {
            var result = new List<PCCheckRecord>();
            lock (_recordsLock)
            {
                // Walking backwards lets RemoveAt(i) run without shifting the indexes still to
                // visit, so the result lists matches from the end of the list first.
                for (int i = _records.Count - 1; i >= 0; i--)
                {
                    if (_records[i].TRTAddress == trtAddress)
                    {
                        result.Add(_records[i]);
                        _records.RemoveAt(i);
                    }
                }
            }
            return result;
        }
    }
}
