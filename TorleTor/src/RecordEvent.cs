/*
 * Wraps a read record for event handlers and drops repeats. A new args object keeps a null
 * RecordData when its record is null, or when the record repeats the non-empty data and the time,
 * to the second, of the last accepted record. That last record is held in a static field shared by
 * all instances.
 */
using System;

namespace TorleTor
{
    public class RecordEvent
    {
        public class InstantRecord
        {
            public string Data { set; get; }
            public DateTime DateTime { set; get; }
        }

        public class RecordEventArgs : EventArgs
        {
            public InstantRecord RecordData { get; }

            public RecordEventArgs(InstantRecord record)
            {
                if (record == null)
                    return;

                if (_lastRecord == null || (string.IsNullOrEmpty(_lastRecord.Data) || _lastRecord.Data != record.Data) ||
                    (_lastRecord.Data == record.Data &&
                     !_lastRecord.DateTime.ToString(DefaultDateTimeFormat).Equals(record.DateTime.ToString(DefaultDateTimeFormat))))
                {
                    RecordData = record;
                    _lastRecord = record;
                }
            }
        }

        private static InstantRecord _lastRecord;
        private const string DefaultDateTimeFormat = "yyyy/MM/dd HH:mm:ss";
    }
}
