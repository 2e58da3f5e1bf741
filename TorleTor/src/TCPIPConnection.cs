/*
 * Talks to a device over TCP, either as a client that opens its own socket or by wrapping a socket
 * accepted elsewhere, and plugs into the base Connection's read, write and lock scheme. Connect
 * runs CreateAndConnectSocket, which opens a socket through ConnectSocket, lists a new PortData
 * entry under SocketKey, and copies that entry's locks and Initialized flag into this instance.
 * Disconnect leaves the entry and closes the socket only when no instance remains. For
 * NetworkModuleType MR6100H, BaudRate reads and changes the module's serial rate through TibboDS,
 * resetting the module and polling until it accepts connections again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TorleTor
{
    /// <summary>
    /// TCP link where connections to the same IP and port share an entry in a static list, together
    /// with its locks.
    /// </summary>
    public class TCPIPConnection : Connection
    {
        private static readonly object SocketsListLock = new object();

        /// <summary>
        /// Entries keyed by SocketKey, shared by every instance in the process and accessed under
        /// SocketsListLock.
        /// </summary>
        private static readonly List<PortData> SocketsList = new List<PortData>();
        /// <summary>
        /// Writes of this many bytes or more are sent in chunks of this size with 20 ms pauses.
        /// </summary>
        public int MaxPacketSize = 512;
        /// <summary>
        /// False only for an instance built around an accepted socket. Such an instance never opens
        /// a socket of its own, and once disconnected its Connect throws.
        /// </summary>
        private bool _allowReconnect = true;
        private Socket _socket;
        private int _retryCount = 3;

        private string _host;
        private int _port;

        /// <summary>
        /// Cached serial rate of an MR6100H module; 0 means it has not been read yet.
        /// </summary>
        private int _baudRate;

        public Socket Socket
        {
            get { return _socket; }
            set { _socket = value; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// The key of this connection's entry in the socket list: its IP and port.
        /// </summary>
        private string SocketKey => IP + ":" + Port;

        public string IP
        {
            get { return _host; }
            set { _host = value; }
        }

        public bool AllowReconnect
        {
            get { return _allowReconnect; }
        }

        public NetworkModuleType NetworkModuleType { get; set; }

        public bool IsProtected { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public TCPIPConnection()
        {
            ReadTimeout = 3000;
            ReadInCompleteTimeOut = 3000;
            WriteTimeout = 1000;
            _host = "127.0.0.1";
            _port = 1001;
        }

        public TCPIPConnection(Socket client)
        {
            _socket = client;
            try
            {
                var ip = client.RemoteEndPoint.ToString().Split(':')[0];
                var port = client.RemoteEndPoint.ToString().Split(':')[1];
                _host = ip;
                _port = int.Parse(port);
                _allowReconnect = false;
                Connect();
            }
            catch
            {

            }
        }

        public TCPIPConnection(string ip, int port, int readTimeOut, int writeTimeOut)
        {
            ReadTimeout = readTimeOut;
            // This overload has no separate incomplete-read value, so readTimeOut is used for
            // both.
            ReadInCompleteTimeOut = readTimeOut;
            WriteTimeout = writeTimeOut;
            _host = ip;
            _port = port;
            Logger.Log(TraceEventType.Verbose,
                "Create TCPIP connention with this properties in TCPIPConnection class constructor: " +
                Environment.NewLine + "Host Name: " + _host + Environment.NewLine +
                "BaudRate: " + _port + Environment.NewLine +
                "ReadTimeout: " + ReadTimeout + Environment.NewLine + "WriteTimeout: " + writeTimeOut + Environment.NewLine);
        }

        public TCPIPConnection(string ip, int port, int readTimeOut, int writeTimeOut, int readInCompleteTimeout)
        {
            ReadTimeout = readTimeOut;
            WriteTimeout = writeTimeOut;
            ReadInCompleteTimeOut = readInCompleteTimeout;
            _host = ip;
            _port = port;
            Logger.Log(TraceEventType.Verbose,
                "Create TCPIP connention with this properties in TCPIPConnection class constructor: " +
                Environment.NewLine + "Host Name: " + _host + Environment.NewLine +
                "BaudRate: " + _port + Environment.NewLine +
                "ReadTimeout: " + ReadTimeout + Environment.NewLine + "WriteTimeout: " + writeTimeOut + Environment.NewLine +
                "readInCompleteTimeout: " + ReadInCompleteTimeOut + Environment.NewLine);
        }
        /// <summary>
        /// Gets the cached port data of the remote host we want to talk to.
        /// </summary>
        /// <param name="remoteHost">Host name of the remote host to talk to</param>
        /// <returns>Cached port data of the remote host, or null if there is none</returns>
        static PortData GetFromActiveSocketsList(string remoteHost)
        {
            // Compares against each entry's Data, which for this class is the IP:port key built by
            // SocketKey.
            lock (SocketsListLock)
            {
                PortData resultPort = null;
                for (int i = 0; i < SocketsList.Count; i++)
                {
                    if ((string)SocketsList[i].Data == remoteHost)
                    {
                        resultPort = SocketsList[i];
                        break;
                    }
                }
                return resultPort;
            }
        }
        /// <summary>
        /// The listed socket is closed before its entry is dropped, so every instance still holding
        /// that socket finds it closed. Only the first match is removed.
        /// </summary>
        static void RemoveFromActiveSocketsList(string remoteHost)
        {
            lock (SocketsListLock)
            {
                for (int i = 0; i < SocketsList.Count; i++)
                {
                    if ((string)SocketsList[i].Data == remoteHost)
                    {
                        ((Socket)SocketsList[i].Port).Close();
                        SocketsList.RemoveAt(i);
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// First treats the host text as an IP address and waits up to 2 seconds for the connect;
        /// if the wait runs out, the socket is closed and null marks the failure. Timed-out,
        /// refused, unavailable-address and host-not-found socket errors are rethrown. Other socket
        /// errors leave s as it is. Non-socket errors, such as a host name that does not parse as
        /// an address, leave null. On null, the host is resolved through DNS and the addresses are
        /// tried in order with a blocking Connect, returning the first that reports Connected.
        /// </summary>
        private Socket ConnectSocket()
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            string tmp = _host.Trim();
            try
            {
                IAsyncResult result = s.BeginConnect(IPAddress.Parse(tmp), _port, null, null);
                // WaitOne returns false when 2 seconds pass without the connect completing.
                bool connectSuccess = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2));
                if (!connectSuccess)
                {
                    s.Close();
                    s = null;
                }
                else
                {
                    // EndConnect surfaces a failed connect as a SocketException, which the handler
                    // below examines.
                    s.EndConnect(result);
                }
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.ConnectionRefused
                    || ex.SocketErrorCode == SocketError.AddressNotAvailable || ex.SocketErrorCode == SocketError.HostNotFound)
                {
                    throw ex;
                }
            }
            catch (Exception)
            {
                s = null;
            }
            if (s == null)
            {
                IPAddress[] hostEntry = Dns.GetHostEntry(tmp).AddressList;
                foreach (IPAddress address in hostEntry)
                {
                    IPEndPoint ipe = new IPEndPoint(address, _port);
                    Socket tempSocket = new Socket(ipe.AddressFamily, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                    tempSocket.Connect(ipe);

                    if (tempSocket.Connected)
                    {
                        s = tempSocket;
                        break;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Creates and connects new socket to the ip and port passed as a parameter
        /// </summary>
        /// <returns>New connected socket</returns>
        private PortData CreateNewSocket()
        {
            // An accepted socket is listed as it is, without the options set below.
            if (_allowReconnect)
            {
                _socket = ConnectSocket();
                // Receive timeout starts at 1 ms; Read(buffer, offset, count) raises it to
                // ReadTimeout before receiving data that is already waiting.
                _socket.ReceiveTimeout = 1;
                _socket.SendTimeout = WriteTimeout;
                _socket.ReceiveBufferSize = ReadBufferSize;
                _socket.SendBufferSize = WriteBufferSize;
                // Turning NoDelay on disables Nagle coalescing, so small commands go out at once
                // rather than waiting to be batched.
                _socket.NoDelay = true;
            }

            // Keyed by IP and port, so each port of a host has its own entry.
            var portData = new PortData(new object(), new object(), new object(), new object(), _socket, SocketKey, false);
            lock (SocketsListLock)
            {
                SocketsList.Add(portData);
            }
            return portData;
        }


        /// <summary>
        /// Converts connection to string
        /// </summary>
        /// <returns>Returns a string that represents IP and PORT of the connection</returns>
        public override string ToString()
        {
            return "Ip " + IP + ", Port " + Port;
        }

        /// <summary>
        /// Creates a new socket, closing any socket cached for the same host and port
        /// </summary>
        private void CreateAndConnectSocket()
        {
            // Any cached entry for this IP and port is closed and replaced, so connections that
            // were sharing it lose their socket.
            PortData portData = GetFromActiveSocketsList(SocketKey);

            if (portData != null)
            {
                RemoveFromActiveSocketsList(SocketKey);
            }
            // The new entry starts with Initialized false, and this instance is its first active
            // connection.
            portData = CreateNewSocket();
            ConnectionPortData = portData;
            ConnectionPortData.AddActiveConnections(this);

            // Taking the entry's lock objects makes every instance that later joins this entry
            // serialize its commands through the same locks.
            SendCommandLock = portData.SendCommandLock;
            GetResultLock = portData.GetResultLock;
            SendCommandAndGetResultLock = portData.SendCommandAndGetResultLock;
            SendCommandAndGetResultExtendedLock = portData.SendCommandAndGetResultExtendedLock;
            Initialized = portData.Initialized;
        }

        /// <summary>
        /// Socket.Connected reflects the state as of the socket's last operation, so a peer that
        /// closed quietly can still read as connected here. Any exception counts as not connected.
        /// </summary>
        private bool IsSocketConnected()
        {
            try
            {
                if (!_socket.Connected)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region Public Methods

        /// <summary>
        /// For client side, it makesure that there are a connection to the server
        /// </summary>
        public override void Connect()
        {
            try
            {
                // An accepted-socket instance whose socket has been cleared by Disconnect cannot
                // come back: it throws, and the exception is logged and rethrown below.
                if (!_allowReconnect && _socket == null)
                {
                    throw new ObjectDisposedException("ExpiredClientCreatedSocket");
                }
                // An accepted socket is registered once, by the Connect its constructor makes.
                if (_socket == null || !IsSocketConnected() || (!_allowReconnect && ConnectionPortData == null))
                {
                    // A new socket is made when there is none or it no longer reads as connected.
                    // For an accepted socket not yet listed, this only lists it.
                    CreateAndConnectSocket();
                }
                // For a protected TibboDS module, logging in with Password serves as a check and
                // is followed at once by Logout. A failed login disconnects and throws
                // TibboDSLoginException.
                if (IsProtected && NetworkModuleType == NetworkModuleType.TibboDS)
                {
                    if (!TibboDS.Login(this, Password))
                    {
                        Disconnect();
                        throw new TibboDSLoginException();
                    }
                    TibboDS.Logout(this);
                }

                Logger.Log(TraceEventType.Verbose,
                    "TCPIPConnection Connected Successfully");
            }
            catch (SocketException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + ex);
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + ex);
                throw;
            }
            catch (ArgumentException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + ex);
                throw;
            }
            catch (System.Security.SecurityException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + ex);
                throw;
            }
            catch (InvalidOperationException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + ex);
                throw;
            }
            catch (TibboDSLoginException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "TCPIPConnection Connection Faild ,TibboDS Login:" + Environment.NewLine + ex);
                throw;
            }
            catch (Exception ex)
            {
                // Exceptions not caught above are only logged, so Connect can return without a
                // connection; callers should check Connected.
                Logger.Log(TraceEventType.Error,
                    "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + ex);
            }
        }

        /// <summary>
        /// Runs the base disconnect, then leaves the shared entry. The socket is closed and the
        /// entry removed only when no instance remains. _socket is cleared either way, so a client
        /// instance opens a fresh socket on its next Connect, while an accepted-socket instance
        /// then throws.
        /// </summary>
        public override void Disconnect(bool closeHdlcSession = true)
        {
            base.Disconnect(closeHdlcSession);
            if (ConnectionPortData != null)
            {
                ConnectionPortData.RemoveActiveConnections(this);

                lock (SocketsListLock)
                {
                    if (ConnectionPortData.ActiveConnectionsCount == 0)
                    {
                        if (_socket != null)
                            _socket.Close();
                        SocketsList.Remove(ConnectionPortData);
                        ConnectionPortData = null;
                    }
                }
            }
            _socket = null;
        }

        public override bool Connected
        {
            get
            {
                if (_socket != null)
                    return _socket.Connected;
                return false;
            }
        }

        public override int RetryCount
        {
            get { return _retryCount; }
            set { _retryCount = value; }
        }

        /// <summary>
        /// Same chunking as the serial Write, but with 20 ms pauses: 1300 bytes go out as 512, 512,
        /// then 276. SocketException and ObjectDisposedException are logged and rethrown; any other
        /// exception is logged and swallowed.
        /// </summary>
        protected override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                if (count < MaxPacketSize)
                {
                    _socket.Send(buffer, offset, count, SocketFlags.None);
                }
                else
                {
                    int toatlWritten = 0;
                    while (true)
                    {
                        if (toatlWritten + MaxPacketSize <= count)
                        {
                            _socket.Send(buffer, offset + toatlWritten, MaxPacketSize, SocketFlags.None);
                            toatlWritten += MaxPacketSize;
                            Thread.Sleep(20);
                            continue;
                        }
                        else
                        {
                            _socket.Send(buffer, offset + toatlWritten, count - toatlWritten, SocketFlags.None);
                            break;
                        }
                    }

                }
                Logger.Log(TraceEventType.Verbose,
                    "Successfully write data in TCPIPConnection class, Write method");
            }
            catch (SocketException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in TCPIPConnection class, Write method: " + Environment.NewLine +
                    ex.Message);
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in TCPIPConnection class, Write method: " + Environment.NewLine +
                    ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in TCPIPConnection class, Write method: " + Environment.NewLine +
                    ex.Message);
            }
        }

        /// <summary>
        /// Reads the data already available on the socket.
        /// </summary>
        /// <param name="buffer">Buffer to read into.</param>
        /// <param name="offset">Offset within the buffer.</param>
        /// <param name="count">Number of bytes to read.</param>
        public override int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                // Returns 0 at once when nothing is waiting, without blocking. Otherwise one
                // Receive returns up to count bytes, which may be fewer, and the raised receive
                // timeout stays on the socket afterwards.
                if (_socket.Available > 0)
                {
                    _socket.ReceiveTimeout = ReadTimeout;
                    return _socket.Receive(buffer, offset, count, SocketFlags.None);
                }
                return 0;
            }
            catch (SocketException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception generated in TCPIPConnection class, Read method :" + Environment.NewLine +
                    ex.Message);
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception generated in TCPIPConnection class, Read method :" + Environment.NewLine +
                    ex.Message);
                throw;
            }
            catch (System.Security.SecurityException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception generated in TCPIPConnection class, Read method :" + Environment.NewLine +
                    ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other Read, this blocks in Receive even when nothing is waiting, until data
        /// arrives or the socket's current receive timeout runs out. A timeout surfaces as a
        /// SocketException, which is logged and rethrown. A peer that has closed gives 0 bytes and
        /// an empty array.
        /// </summary>
        public override byte[] Read(int count)
        {
            byte[] b = new byte[count];
            int k = 0;
            try
            {
                k = _socket.Receive(b, 0, count, SocketFlags.None);
                Array.Resize<byte>(ref b, k);
                return b;
            }
            catch (SocketException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception generated in TCPIPConnection class, Read method :" + Environment.NewLine +
                    ex.Message);
                throw;
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception generated in TCPIPConnection class, Read method :" + Environment.NewLine +
                    ex.Message);
                throw;
            }
            catch (System.Security.SecurityException ex)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception generated in TCPIPConnection class, Read method :" + Environment.NewLine +
                    ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Only MR6100H modules report a rate; every other type reads 0. The first read connects to
        /// the module's IP through TibboDS, logs in with Password and caches the reported rate. If
        /// connect or login fails, or the mode is none of the five listed, the value stays 0 and
        /// the next read tries again.
        /// </summary>
        public override int BaudRate
        {
            get
            {
                if (NetworkModuleType == NetworkModuleType.MR6100H)
                {
                    if (_baudRate == 0)
                    {
                        var tibboDs = new TibboDS(String.Empty);
                        if (tibboDs.Connect(IP))
                        {
                            if (tibboDs.Login(Password))
                            {
                                var rate = tibboDs.GetBaudrate();
                                switch (rate)
                                {
                                    case BaudrateMode.B115200:
                                        _baudRate = 115200;
                                        break;
                                    case BaudrateMode.B57600:
                                        _baudRate = 57600;
                                        break;

                                    case BaudrateMode.B38400:
                                        _baudRate = 38400;
                                        break;

                                    case BaudrateMode.B19200:
                                        _baudRate = 19200;
                                        break;

                                    case BaudrateMode.B9600:
                                        _baudRate = 9600;
                                        break;
                                }
                                tibboDs.Logout();
                            }
                        }
                    }
                    return _baudRate;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                // Rounds the requested rate down to the nearest supported step: 100000 becomes
                // 57600, 20000 becomes 19200, and anything below 19200, including 0 or a negative
                // value, becomes 9600. Only an MR6100H module is then changed; for any other type
                // the value is discarded.
                var newBaudrate = value;
                if (newBaudrate >= 115200)
                {
                    newBaudrate = 115200;
                }
                else if (newBaudrate >= 57600)
                {
                    newBaudrate = 57600;
                }
                else if (newBaudrate >= 38400)
                {
                    newBaudrate = 38400;
                }
                else if (newBaudrate >= 19200)
                {
                    newBaudrate = 19200;
                }
                else
                {
                    newBaudrate = 9600;
                }

                if (NetworkModuleType == NetworkModuleType.MR6100H)
                {
                    SetTibboDsBaudRate(newBaudrate);
                }
            }
        }
        /// <summary>
        /// Drops this connection first, then logs into the module and sets the mode that matches
        /// the rate, calling SetBaudrate a second time when the first reports failure. It then
        /// caches the rate, resets the module and waits until it accepts connections. If connect or
        /// login fails, nothing is changed and _baudRate keeps its old value. The connection is not
        /// reopened here.
        /// </summary>
        private void SetTibboDsBaudRate(int newBaudrate)
        {
            Disconnect();
            var tibboDs = new TibboDS(String.Empty);
            if (tibboDs.Connect(IP))
            {
                if (tibboDs.Login(Password))
                {
                    switch (newBaudrate)
                    {
                        case 115200:
                            if (!tibboDs.SetBaudrate(BaudrateMode.B115200))
                            {
                                tibboDs.SetBaudrate(BaudrateMode.B115200);
                            }
                            break;
                        case 57600:
                            if (!tibboDs.SetBaudrate(BaudrateMode.B57600))
                            {
                                tibboDs.SetBaudrate(BaudrateMode.B57600);
                            }
                            break;
                        case 38400:
                            if (!tibboDs.SetBaudrate(BaudrateMode.B38400))
                            {
                                tibboDs.SetBaudrate(BaudrateMode.B38400);
                            }
                            break;
                        case 19200:
                            if (!tibboDs.SetBaudrate(BaudrateMode.B19200))
                            {
                                tibboDs.SetBaudrate(BaudrateMode.B19200);
                            }
                            break;
                        case 9600:
                            if (!tibboDs.SetBaudrate(BaudrateMode.B9600))
                            {
                                tibboDs.SetBaudrate(BaudrateMode.B9600);
                            }
                            break;
                    }
                    _baudRate = newBaudrate;
                    tibboDs.Reset();
                    WaitForTibboDsToBeReady();
                }
            }
        }
        /// <summary>
        /// Polls Connect on the module every 50 ms until it succeeds or ReadTimeout milliseconds
        /// pass, and repeats that window up to RetryCount times. For example, ReadTimeout 3000 with
        /// RetryCount 3 waits about 9 seconds at most. The return value tells whether a connect
        /// succeeded.
        /// </summary>
        private bool WaitForTibboDsToBeReady()
        {
            var tibboDs = new TibboDS(String.Empty);
            var connected = false;
            for (int retryCount = 0; retryCount < RetryCount; retryCount++)
            {
                var tickCountS = Environment.TickCount;
                while (true)
                {
                    try
                    {
                        // Connect reports a failure by returning false; it throws nothing.
                        if (tibboDs.Connect(IP))
                        {
                            connected = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                    bool expiredTime = false;
                    // Environment.TickCount wraps from int.MaxValue to int.MinValue after about
                    // 24.9 days of uptime, so a later reading can be smaller than the start, and
                    // the second branch handles that case. Equal readings never end the window.
                    int tickCountE = Environment.TickCount;
                    //Check the new tick count is fresh with respect to the start
                    if (tickCountE > tickCountS)
                    {
                        expiredTime = tickCountE - tickCountS >= ReadTimeout;
                    }
                    else if (tickCountE < tickCountS)
                    {
                        expiredTime = int.MaxValue - tickCountS + tickCountE >= ReadTimeout;
                    }
                    if (expiredTime)
                    {
                        break;
                    }
                    Thread.Sleep(50);
                }
                if (connected)
                    break;
            }
            return connected;
        }
        /// <summary>
        /// Initialize and FinalizeConnection do no work for TCP and always report success.
        /// </summary>
        public override bool Initialize()
        {
            return true;
        }
        public override bool FinalizeConnection()
        {
            return true;
        }
        #endregion
    }
}
