/*
 * Declares an AccessControlException base with five subclasses, so one catch covers them all; none
 * adds members or messages.
 */
using System;

namespace TorleTor
{
    public class AccessControlException : Exception { }

    public class CheckSumError : AccessControlException { }

    public class InvalidateResult : AccessControlException { }

    public class MemoryFullException : AccessControlException { }

    public class ParityError : AccessControlException { }

    public class UnknownError : AccessControlException { }
}
