/*
 * Holds what all connections on one physical port have in common: the port object, the key it is
 * listed under, four lock objects, an Initialized flag, the pending PCCheckRecords and the last
 * data read. SerialConnection and TCPIPConnection each create one entry per port and copy its
 * locks and flag into themselves when they connect. A connection adds itself to the entry's active
 * connections on connect and removes itself on disconnect, and the port is closed only when that
 * count reaches zero.
 */
using System.Collections.Generic;

namespace TorleTor
{
    public class PortData
    {
        private readonly object _sendCommandLock;
        private readonly object _getResultLock;
        private readonly object _sendCommandAndGetResultLock;
        private readonly object _sendCommandAndGetResultExtendedLock;
        private readonly object _port;
        /// <summary>
        /// Key under which a connection class finds this entry in its static list, such as COM3 for
        /// a serial port or an IP:port string for TCP.
        /// </summary>
        private readonly string _data;
        private readonly object _activeConnectionsLock = new object();
        private readonly List<Connection> _activeConnections = new List<Connection>();

    
        private readonly PCCheckRecords _pcCheckRecords = new PCCheckRecords();
        public PCCheckRecords PCCheckRecords => _pcCheckRecords;

        public string LastReadData { get; set; }

        //Constructor
        public PortData(object sendCommandLock, object getResultLock, object sendCommandAndGetResultLock, object sendCommandAndGetResultExtendedLock, object port, string data, bool initialized)
        {
            _sendCommandLock = sendCommandLock;
            _getResultLock = getResultLock;
            _sendCommandAndGetResultLock = sendCommandAndGetResultLock;
            _sendCommandAndGetResultExtendedLock = sendCommandAndGetResultExtendedLock;
            _port = port;
            _data = data;
            LastReadData = string.Empty;
            Initialized = initialized;
        }

        public object SendCommandLock => _sendCommandLock;
        public object GetResultLock => _getResultLock;

        public object SendCommandAndGetResultLock => _sendCommandAndGetResultLock;

        public object SendCommandAndGetResultExtendedLock => _sendCommandAndGetResultExtendedLock;

        public object Port => _port;

        public string Data => _data;

        /// <summary>
        /// Read into each connection when it joins the entry;
        /// SetInitializedStateInActiveSerialPortsList changes it for every later joiner on that
        /// serial port.
        /// </summary>
        public bool Initialized { get; set; }

        /// <summary>
        /// Add and Remove both take _activeConnectionsLock; removing an instance that is not in the
        /// list does nothing.
        /// </summary>
        public void AddActiveConnections(Connection connection)
        {
            lock (_activeConnectionsLock)
            {
                _activeConnections.Add(connection);
            }
        }

        public void RemoveActiveConnections(Connection connection)
        {
            lock (_activeConnectionsLock)
            {
                _activeConnections.Remove(connection);
            }
        }

        public int ActiveConnectionsCount => _activeConnections.Count;
    }
}
