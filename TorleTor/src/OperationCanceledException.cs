/*
 * An exception type that carries no message or data of its own.
 */
using System;

namespace TorleTor
{
    public class OperationCanceledException : Exception
    {
        public OperationCanceledException ()
        {
        }
    }
}
