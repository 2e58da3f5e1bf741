/*
 * A subtype of HardwareException, so handlers written for HardwareException also catch it. Both
 * constructors pass the message and inner exception through.
 */
using System;

namespace TorleTor
{
    public class PosDeviceServiceIsOpenException : HardwareException
    {
        public PosDeviceServiceIsOpenException(string message) : base(message)
        {
            
        }

        public PosDeviceServiceIsOpenException(string message, Exception inner) : base(message, inner)
        {

        }
    }
}
