using System.Collections.Generic;


namespace TorleTor
{
    /// <summary>
    /// This class is for each port number that controlled by new driver
    /// </summary>
    public class NewPortData
    {
       

        /// <summary>
        /// These lock objects are supplied by the caller and stored per port. Connections that take
        /// them from the same NewPortData serialize their sends and reads on that port.
        /// </summary>
        private readonly object _sendCommandLock;
        private readonly object _getResultLock;
        private readonly object _sendCommandAndGetResultLock;
        private readonly object _sendCommandAndGetResultExtendedLock;
        private readonly object _port;
        private readonly string _data;

        public PCCheckRecords PCCheckRecords
        {
            get
            {
                return _pcCheckRecords;
            }
        }

        /// <summary>
        /// Holds the last raw reply on this port. It is shared by every connection using the port,
        /// so one connection's read overwrites another's.
        /// </summary>
        public string LastReadData { get; set; }

        /// <summary>
        /// The connection that wrote last on this port: the bytes read on a shared port are its
        /// replies.
        /// </summary>
        public NewConnection LastWriter { get; set; }

        /// <summary>
        /// Guards additions to and removals from the active connection list.
        /// </summary>
        private readonly object _activeConnectionsLock = new object();
        private readonly List<NewConnection> _activeNewConnections = new List<NewConnection>();
        private readonly PCCheckRecords _pcCheckRecords = new PCCheckRecords();

        /// <summary>
        /// Constructor
        /// </summary>
        public NewPortData(object sendCommandLock, object getResultLock, object sendCommandAndGetResultLock,
           object sendCommandAndGetResultExtendedLock, object port, string data, bool initialized)
        {
           _sendCommandLock = sendCommandLock;
            _getResultLock = getResultLock;
            _sendCommandAndGetResultLock = sendCommandAndGetResultLock;
            _sendCommandAndGetResultExtendedLock = sendCommandAndGetResultExtendedLock;
            _port = port;
            _data = data;
            // Starts as an empty string rather than null.
            LastReadData = string.Empty;
            Initialized = initialized;
        }

        /// <summary>
        /// get SendCommand lock object
        /// </summary>
        public object SendCommandLock
        {
            get { return _sendCommandLock; }
        }
        /// <summary>
        /// get GetResult lock object
        /// </summary>
        public object GetResultLock
        {
            get { return _getResultLock; }
        }

        /// <summary>
        /// get SendCommandAndGetResult lock object
        /// </summary>
        public object SendCommandAndGetResultLock
        {
            get { return _sendCommandAndGetResultLock; }
        }

        public object SendCommandAndGetResultExtendedLock
        {
            get { return _sendCommandAndGetResultExtendedLock; }
        }

        /// <summary>
        /// get returned object when port created
        /// </summary>
        public object Port
        {
            get { return _port; }
        }

        /// <summary>
        /// get port data as a match format
        /// </summary>
        public string Data
        {
            get { return _data; }
        }
        /// <summary>
        /// get or set a bool value which specifies controller object for this port is initialized or not
        /// </summary>
        public bool Initialized { get;  set; }

        /// <summary>
        /// Add a connection to active connections for this comport, it uses for comport sharing
        /// </summary>
        public void AddActiveNewConnections(NewConnection connection)
        {
            // Duplicates are allowed. The same connection added twice is counted twice, and one
            // Remove call removes only one entry.
            lock (_activeConnectionsLock)
            {
                _activeNewConnections.Add(connection);
            }
        }

        /// <summary>
        /// Remove a connection to active connections for this comport, it uses for comport sharing
        /// </summary>
        public void RemoveActiveNewConnections(NewConnection connection)
        {
            lock (_activeConnectionsLock)
            {
                _activeNewConnections.Remove(connection);
            }
        }

        /// <summary>
        /// activeConnections Count 
        /// </summary>
        public int ActiveConnectionsCount
        {
            // Read without taking _activeConnectionsLock, so the count may be stale while another
            // thread adds or removes a connection.
            get { return _activeNewConnections.Count; }
        }
    }
}
