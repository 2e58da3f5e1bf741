/*
 * An exception type whose two constructors take a message, or a message plus its underlying inner
 * exception.
 */
using System;

namespace TorleTor
{
    public class HdlcOpenSessionException : Exception
    {
        public HdlcOpenSessionException(string message)
            : base(message)
        {
        }

        public HdlcOpenSessionException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
