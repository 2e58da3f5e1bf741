/*
 * An exception type with two constructors, taking a message alone or a message plus an inner
 * exception.
 */
using System;

namespace TorleTor
{
    public class PcCheckModeException : Exception
    {
        public PcCheckModeException(string message)
            : base(message)
        {
        }

        public PcCheckModeException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
