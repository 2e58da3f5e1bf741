/*
 * An exception type taking a message, optionally together with the inner exception that caused it,
 * both passed through to Exception.
 */
using System;

namespace TorleTor
{
    public class HardwareSessionClosedException : Exception
    {
        public HardwareSessionClosedException(string message)
            : base(message)
        {
        }

        public HardwareSessionClosedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
