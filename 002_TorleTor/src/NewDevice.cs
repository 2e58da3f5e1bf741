using System.Net.Sockets;

namespace TorleTor
{
    /// <summary>
    /// Concrete device type; every protocol, address and connection member comes from NewHardware.
    /// </summary>
    public class NewDevice : NewHardware
    {
    }
}
