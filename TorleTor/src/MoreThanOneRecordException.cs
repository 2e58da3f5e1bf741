/*
 * An exception type that exposes the conflicting Record array through a public field, keeping the
 * caller's array reference rather than a copy.
 */
using System;

namespace TorleTor
{
    public class MoreThanOneRecordException : Exception
    {
       public Record[] records;
       public MoreThanOneRecordException(Record[] records)
       {
           this.records = records;
       }
    }
}
