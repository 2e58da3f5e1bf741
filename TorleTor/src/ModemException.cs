/*
 * An exception type taking a message, optionally with the inner exception that caused it.
 */
using System;

namespace TorleTor
{
    public class ModemException : Exception
    {
        public ModemException(string message)
            : base(message)
        {
        }

        public ModemException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
