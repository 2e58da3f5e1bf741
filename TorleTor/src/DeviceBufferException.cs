/*
 * An exception type built from a message alone, which is handed to Exception.
 */
using System;

namespace TorleTor
{
    public class DeviceBufferException : Exception
    {
        public DeviceBufferException(string message)
            : base(message)
        {
        }

    }
}
