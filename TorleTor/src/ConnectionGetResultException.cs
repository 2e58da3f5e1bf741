/*
 * An exception type with two constructors: one takes a message alone, the other a message plus the
 * inner exception that caused it.
 */
using System;

namespace TorleTor
{
    public class ConnectionGetResultException : Exception
    {
        public ConnectionGetResultException(string message)
            : base(message)
        {
        }

        public ConnectionGetResultException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
