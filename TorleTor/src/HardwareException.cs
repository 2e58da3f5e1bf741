/*
 * An exception type taking a message and optionally an inner exception.
 * PosDeviceServiceIsOpenException derives from it.
 */
using System;

namespace TorleTor
{
    public class HardwareException : Exception
    {
        public HardwareException(string message)
            : base(message)
        {

        }

        public HardwareException(string message, Exception inner)
            : base(message, inner)
        {

        }
    }
}
