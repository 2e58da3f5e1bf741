/*
 * An exception type carrying only a message that is passed to Exception.
 */
using System;

namespace TorleTor
{
    public class InvalidCheckSumException : Exception
    {
        public InvalidCheckSumException(string message)
            : base(message)
        {
        }
    }
}
