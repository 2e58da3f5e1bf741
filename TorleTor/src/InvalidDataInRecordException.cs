/*
 * An exception type with no message; it stores the raw record text in Data under the key
 * RecordRawData.
 */
using System;

namespace TorleTor
{
    public class InvalidDataInRecordException : Exception
    {
        public InvalidDataInRecordException(string RawData)
        {
             Data.Add("RecordRawData", RawData);
        }
    }
}
