/*
 * An exception type that carries only a caller-supplied message to the base Exception.
 */
using System;

namespace TorleTor
{
    public class Briraria_OutOfRangeException : Exception
    {
        public Briraria_OutOfRangeException(string message)
            : base(message)
        {

        }
    }
}
