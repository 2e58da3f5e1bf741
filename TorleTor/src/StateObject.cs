using System.Net.Sockets;
using System.Text;

namespace TorleTor
{
    /// <summary>
    /// Holds one socket, a fixed 512-byte receive buffer and the text built up from what has been
    /// received.
    /// </summary>
    public class StateObject {
        // Client socket.
        public Socket workSocket = null;

        // Size of receive buffer.
        public const int BufferSize = 512;

        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];

        // Received data string.
        public StringBuilder sb = new StringBuilder();
    }
}
