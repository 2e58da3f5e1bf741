/*
 * An exception type built from a message, optionally wrapping the inner exception that caused it;
 * both constructors pass straight through to Exception.
 */
using System;

namespace TorleTor
{
    public class ConnectionSendCommandException : Exception
    {
        public ConnectionSendCommandException(string message)
            : base(message)
        {
        }

        public ConnectionSendCommandException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
