/*
 * An exception type that keeps the raw record text in Data under the key RecordRawData and sets no
 * message.
 */
using System;

namespace TorleTor
{
    public class InvalidRecordException : Exception
    {
        public InvalidRecordException(string RawData)
        {
            Data.Add("RecordRawData", RawData);
        }
    }
}
