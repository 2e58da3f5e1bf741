using System;

namespace TorleTor.Exceptions
{
    /// <summary>
    /// The device answered that it needs a login before it takes commands.
    /// </summary>
    public class DeviceLoginExeption : Exception
    {
        public DeviceLoginExeption(string message) : base(message)
        {
        }
    }
}
