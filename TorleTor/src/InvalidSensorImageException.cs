/*
 * An exception type taking a message, or a message plus the inner exception it wraps, both handed
 * straight to Exception.
 */
using System;

namespace TorleTor
{
    public class InvalidSensorImageException : Exception
    {
        public InvalidSensorImageException(string message)
            : base(message)
        {
        }

        public InvalidSensorImageException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
