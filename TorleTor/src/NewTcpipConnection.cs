/*
 * Talks to a device over a TCP socket, sending commands and collecting replies that are framed by
 * 0x7E flag bytes. Sockets are shared between instances through a static registry keyed by host
 * and port. The shared PortData supplies the locks that commands serialize on, and its count of
 * joined connections decides when the socket closes. Each instance's Windows Forms timer
 * repeatedly starts an asynchronous receive and blocks until the callback appends the bytes to a
 * repository; the command methods then cut that repository into frames with ProcessRecievedData,
 * queue them, and pick a reply by position or by byte pattern, optionally checking it as an
 * HDLC-style frame with a CRC-16. Connect has to run before sending, since Write and the timer's
 * receive both work on the socket it assigns. Helpers also set an adapter's serial baud rate,
 * check firmware files and convert dates and numbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorleTor
{
    /// <summary>
    /// Each instance owns its own timer, receive state and host and port settings, while the socket
    /// itself may be shared with other instances for the same host and port through the static
    /// registry.
    /// </summary>
    public class NewTcpipConnection : NewConnection
    {
        /// <summary>
        /// Guards SocketsList and the close-and-remove step in Disconnect, so a lookup, add or
        /// removal made by one instance never interleaves with another's; it is static because the
        /// list is process-wide.
        /// </summary>
        private static readonly object SocketsListLock = new object();
        /// <summary>
        /// The socket this instance reads and writes. It is null until Connect succeeds and again
        /// after Disconnect, and the timer tick skips receiving while it is null.
        /// </summary>
        private Socket _socket;
        private string _host;
        private int _port;
        /// <summary>
        /// Cached adapter baud rate; 0 means not yet known, which makes the BaudRate getter ask the
        /// adapter again.
        /// </summary>
        private int _baudRate;
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Holds the buffer that Receive fills and is handed back to ReceiveCallback as the async
        /// state; one object is reused for every receive of this instance.
        /// </summary>
        private StateObject state = new StateObject();
        /// <summary>
        /// Process-wide registry of open sockets keyed by host and port (NewPortData.Data). Only one
        /// entry per host and port is expected; lookups and removals stop at the first match.
        /// </summary>
        private static readonly List<NewPortData> SocketsList = new List<NewPortData>();
        /// <summary>
        /// Reset by each timer tick before its receive and set when that receive ends; static, so
        /// shared by every instance.
        /// </summary>
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);
        private static String response = String.Empty;
        public int Port
        {
            set { _port = value; }
            get { return _port; }
        }

        /// <summary>
        /// The key of this connection's entry in the socket list: its IP and port.
        /// </summary>
        private string SocketKey => IP + ":" + Port;
        /// <summary>
        /// Changing IP or Port does not move an open socket; the new values are only read by the
        /// next CreateAndConnectSocket and ConnectSocket, and they change SocketKey, which is the
        /// key for the registry entry.
        /// </summary>
        public string IP
        {
            get
            {
                return _host;
            }
            set
            {
                _host = value;
            }
        }
        /// <summary>
        /// Only the adapter value of this enum changes behavior here, in Connect and in both
        /// BaudRate accessors.
        /// </summary>
        public NetworkModuleType NetworkModuleType
        {
            get; set;
        }

        /// <summary>
        /// When true and the module type is the adapter type, Connect checks Password by logging in
        /// to the adapter.
        /// </summary>
        public bool IsProtected { get; set; }

        public string Login { get; set; }

        /// <summary>
        /// Sent to the adapter's login by Connect, the BaudRate getter and SetTibboDsBaudRate.
        /// </summary>
        public string Password { get; set; }
        
        /// <summary>
        /// Writes of this many bytes or more are split into chunks of this size, with a 20 ms pause
        /// between chunks.
        /// </summary>
        public int MaxPacketSize = 512;

        public NewTcpipConnection()
        {
            ReadTimeout = 3000;
            ReadInCompleteTimeOut = 3000;
            WriteTimeout = 1000;
            this._host = "127.0.0.1";
            this._port = 1001;

            // The timer starts ticking at once, but each tick returns immediately until Connect
            // assigns _socket.
            CreateTimer();
        }
        /// <summary>
        /// Uses readTimeOut for both ReadTimeout and ReadInCompleteTimeOut; the five-argument
        /// overload sets the two separately.
        /// </summary>
        public NewTcpipConnection(string ip, int port, int readTimeOut, int writeTimeOut)
        {
            ReadTimeout = readTimeOut;
            ReadInCompleteTimeOut = readTimeOut;
            WriteTimeout = writeTimeOut;
            this._host = ip;
            this._port = port;

            CreateTimer();

            Logger.Log(TraceEventType.Verbose, String.Concat(new object[]
                    {
                      "Create TCPIP connention with this properties in TCPIPConnection class constructor: ", Environment.NewLine, "Host Name: ", (object) _host, Environment.NewLine, 
                      "BaudRate: ", (object) _port, Environment.NewLine, "ReadTimeout: ", (object) ReadTimeout, Environment.NewLine, "WriteTimeout: ", (object) writeTimeOut, Environment.NewLine
                    }));
        }
        public NewTcpipConnection(string ip, int port, int readTimeOut, int writeTimeOut, int readInCompleteTimeout)
        {

            ReadTimeout = readTimeOut;
            WriteTimeout = writeTimeOut;
            ReadInCompleteTimeOut = readInCompleteTimeout;
            this._host = ip;
            this._port = port;

            CreateTimer();

            Logger.Log(TraceEventType.Verbose, String.Concat(new object[]
                    {
                      "Create TCPIP connention with this properties in TCPIPConnection class constructor: ", Environment.NewLine, "Host Name: ", (object) _host, Environment.NewLine, 
                      "BaudRate: ", (object) _port, Environment.NewLine, "ReadTimeout: ", (object) ReadTimeout, Environment.NewLine, "WriteTimeout: ", (object) writeTimeOut, Environment.NewLine, 
                      "readInCompleteTimeout: ", (object) ReadInCompleteTimeOut, Environment.NewLine
                    }));

        }
        /// <summary>
        /// Linear search under the registry lock. It returns null when no entry has the given key,
        /// and the first match when several do.
        /// </summary>
        private static NewPortData GetFromActiveSocketsList(string remoteHost)
        {
            lock (SocketsListLock)
            {
                NewPortData portData = null;
                //search it in the list
                for (int i = 0; i < SocketsList.Count; i++)
                {
                    if (SocketsList[i].Data == remoteHost)
                    {
                        portData = SocketsList[i];
                        break;
                    }
                }
                return portData;
            }
        }
        /// <summary>
        /// Closes the matched socket before removing its entry, so any other connection that still
        /// holds that socket or PortData is left with a closed socket. Nothing happens when the key
        /// is absent.
        /// </summary>
        private static void RemoveFromActiveSocketsList(string remoteHost)
        {
            lock (SocketsListLock)
            {
                for (int i = 0; i < SocketsList.Count; i++)
                {
                    if (SocketsList[i].Data == remoteHost)
                    {
                        ((Socket)SocketsList[i].Port).Close();
                        SocketsList.RemoveAt(i);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// First tries the host string as an IP address literal. Parse throws for a host name or a
        /// malformed address; that, a refused connection, or a socket that reports not connected
        /// all fall through to DNS resolution. There each resolved address is tried in order and
        /// the first connected socket is returned.
        /// </summary>
        private Socket ConnectSocket()
        {
            // The first attempt is IPv4 only. The DNS fallback builds each socket with the address
            // family of the address it tries, so IPv6 addresses are attempted only there.
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            string host = this._host.Trim();
            try
            {
                s.Connect(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(host), this._port));
                if (!s.Connected)
                {
                    s = null;
                }
            }
            catch (Exception)
            {
                s = null;
            }

            if (s == null)
            {
                // Dns.GetHostEntry and the Connect calls in this loop are outside any try, so a
                // resolution failure or refused connection here leaves ConnectSocket by exception,
                // which Connect then logs and rethrows.
                IPHostEntry hostEntry = Dns.GetHostEntry(host);
                foreach (System.Net.IPAddress address in hostEntry.AddressList)
                {
                    System.Net.IPEndPoint ipe = new System.Net.IPEndPoint(address, this._port);
                    Socket tempSocket = new Socket(ipe.AddressFamily, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

                    tempSocket.Connect(ipe);

                    if (tempSocket.Connected)
                    {
                        s = tempSocket;
                        break;
                    }
                    continue;
                }
            }
            return s;
        }
        /// <summary>
        /// Opens a fresh socket, applies the timeouts and buffer sizes, points the receive state at
        /// it and registers a new entry for SocketKey with four new lock objects. It never looks
        /// for an existing entry, so callers remove the old one first.
        /// </summary>
        private NewPortData CreateNewSocket()
        {
            _socket = ConnectSocket();
            // Fixed at 1000 ms. Socket.ReceiveTimeout governs synchronous Receive calls, not the
            // BeginReceive used by the timer loop.
            _socket.ReceiveTimeout = 1000;
            _socket.SendTimeout = this.WriteTimeout;
            this._socket.ReceiveBufferSize = ReadBufferSize;
            this._socket.SendBufferSize = WriteBufferSize;
            // Disables Nagle's algorithm, so each short command is sent at once instead of waiting
            // to be coalesced with later data.
            this._socket.NoDelay = true;
            state.workSocket = _socket;
            NewPortData portData = new NewPortData(new object(), new object(), new object(), new object(), _socket, SocketKey, false);
            lock (SocketsListLock)
            {
                SocketsList.Add(portData);
            }
            return portData;
        }
        /// <summary>
        /// Any existing socket for this host and port is closed and dropped from the registry before
        /// a new one is made, so connections to it do not keep sharing the old socket. The new
        /// PortData's locks become this connection's locks, which serializes commands only among
        /// connections that join the same PortData.
        /// </summary>
        private void CreateAndConnectSocket()
        {
            NewPortData portData = GetFromActiveSocketsList(SocketKey);
            //if get from the list
            if (portData != null)
            {
                RemoveFromActiveSocketsList(SocketKey);
            }
            // With one entry per key, the removal above means the new socket always gets a fresh
            // PortData that no other connection's locks share yet.
            portData = CreateNewSocket();
            // A socket that did not end up connected is dropped and one more attempt is made;
            // whatever that second attempt returns is used.
            if (portData == null || !((Socket)portData.Port).Connected)
            {
                if (portData != null)
                {
                    RemoveFromActiveSocketsList(SocketKey);
                }
                portData = CreateNewSocket();
            }
            else
            {
                // This branch probes the new socket with IsSocketConnected, which writes two bytes
                // to the peer, and replaces the socket once more if the probe fails.
                _socket = (Socket)portData.Port;
                _socket.SendTimeout = this.WriteTimeout;
                if (!IsSocketConnected())
                {
                    RemoveFromActiveSocketsList(SocketKey);
                    portData = CreateNewSocket();
                }
            }
            // Joining the PortData counts this connection among its users, and Disconnect relies
            // on that count to decide when to close the shared socket. The lock objects and
            // Initialized are copied at this moment.
            ConnectionPortData = portData;
            ConnectionPortData.AddActiveNewConnections(this);
            SendCommandLock = portData.SendCommandLock;
            GetResultLock = portData.GetResultLock;
            SendCommandAndGetResultLock = portData.SendCommandAndGetResultLock;
            SendCommandAndGetResultExtendedLock = portData.SendCommandAndGetResultExtendedLock;
            Initialized = portData.Initialized;
        }
        /// <summary>
        /// Checks the local Connected flag, then writes two zero bytes; any exception, such as a
        /// reset or a closed socket, yields false. Those two bytes are real data that reach the
        /// remote device.
        /// </summary>
        private bool IsSocketConnected()
        {
            try
            {
                if (!_socket.Connected)
                {
                    return false;
                }
                byte[] checkBuff = new byte[1];
                _socket.Send(checkBuff);
                _socket.Send(checkBuff);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reuses the current socket when the probe passes, otherwise builds or replaces it through
        /// the registry. Then, for a protected adapter, it checks the password with a login that is
        /// logged out at once.
        /// </summary>
        public override void Connect()
        {
            try
            {
                if (_socket == null || !IsSocketConnected())
                {
                    CreateAndConnectSocket();
                }
                if (IsProtected && NetworkModuleType == NetworkModuleType.TibboDS)
                {
                    // A failed login releases this connection's share of the socket before
                    // throwing, so a later Connect starts from a fresh socket.
                    if (!NewTibboDS.Login(this, Password))
                    {
                        Disconnect();
                        throw new TibboDSLoginException();
                    }
                    // The login only verifies the password; no adapter session stays open.
                    NewTibboDS.Logout(this);
                }

                Logger.Log(TraceEventType.Verbose, "TCPIPConnection Connected Successfully");
            }
            catch (SocketException sex)
            {
                Logger.Log(TraceEventType.Error, "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + sex);
                throw;
            }
            catch (ObjectDisposedException obj)
            {
                Logger.Log(TraceEventType.Error, "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + obj);
                throw;
            }
            catch (ArgumentException argEx)
            {
                Logger.Log(TraceEventType.Error, "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + argEx);
                throw;
            }
            catch (System.Security.SecurityException secEx)
            {
                Logger.Log(TraceEventType.Error, "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + secEx);
                throw;
            }
            catch (InvalidOperationException invop)
            {
                Logger.Log(TraceEventType.Error, "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + invop);
                throw;
            }
            catch (TibboDSLoginException logEx)
            {
                Logger.Log(TraceEventType.Error, "TCPIPConnection Connection Faild ,TibboDS Login:" + Environment.NewLine + logEx);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "TCPIPConnection Connection Faild ,Connect method:" + Environment.NewLine + ex);
            }
  
        }
        /// <summary>
        /// Leaves the shared PortData and closes the socket only when this was the last connection
        /// using it, so other instances on the same host and port keep working. This instance's
        /// reference is cleared either way.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
            if (ConnectionPortData != null)
            {
                ConnectionPortData.RemoveActiveNewConnections(this);
                // The count test and the close-and-remove run under the registry lock, so no
                // lookup, add or removal in another instance interleaves with them.
                lock (SocketsListLock)
                {
                    if (ConnectionPortData.ActiveConnectionsCount == 0)
                    {
                        _socket.Close();
                        SocketsList.Remove(ConnectionPortData);
                        ConnectionPortData = null;
                    }
                }
            }
            // With _socket null, the next timer tick returns without starting a receive, and Write
            // fails until Connect runs again.
            _socket = null;
        }
        /// <summary>
        /// Reflects Socket.Connected, which reports the state as of the last send or receive. A
        /// peer that has gone away can still read as connected until the next I/O fails.
        /// </summary>
        public override bool Connected
        {
            get
            {
                return _socket != null && _socket.Connected;
            }
        }
        /// <summary>
        /// Default of 3; WaitForTibboDsToBeReady uses it as its number of polling rounds.
        /// </summary>
        private int _retryCount = 3;
        public override int RetryCount
        {
            get
            {
                return _retryCount;
            }
            set
            {
                _retryCount = value;
            }
        }

        /// <summary>
        /// Write Data to socket
        /// </summary>
        /// <param name="buffer">Data for send (byte[])</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the socket</param>
        /// <param name="count">The number of bytes to send</param>
        protected override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                // Counts below MaxPacketSize go out in one Send. With the default 512 and a count
                // of 1200, the loop sends 512 bytes at offset 0, 512 at 512, then the last 176 at
                // 1024.
                if (count < MaxPacketSize)
                {
                    _socket.Send(buffer, offset, count, SocketFlags.None);
                }
                else
                {
                    // Number of bytes already sent, counted from offset.
                    int avedOffsetSize = 0;
                    while (true)
                    {
                        // Taken when the remaining bytes, count minus avedOffsetSize, are fewer
                        // than MaxPacketSize; they go out as the final chunk.
                        if (avedOffsetSize + MaxPacketSize > count)
                        {
                            _socket.Send(buffer, offset + avedOffsetSize, count - avedOffsetSize, SocketFlags.None);
                            break;
                        }
                        else
                        {
                            _socket.Send(buffer, offset + avedOffsetSize, MaxPacketSize, SocketFlags.None);
                            avedOffsetSize += MaxPacketSize;
                        }
                        Thread.Sleep(20);
                    }
                }
                Logger.Log(TraceEventType.Verbose, "Successfully write data in TCPIPConnection class, Write method");
            }
            catch (SocketException sEx)
            {
                Logger.Log(TraceEventType.Error, "Exception Generated in TCPIPConnection class, Write method: " + Environment.NewLine + sEx.Message);
                throw;
            }
            catch (ObjectDisposedException obd)
            {
                Logger.Log(TraceEventType.Error, "Exception Generated in TCPIPConnection class, Write method: " + Environment.NewLine + obd.Message);
                throw;
            }

            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Exception Generated in TCPIPConnection class, Write method: " + Environment.NewLine + ex.Message);
            }
        }

        public override int BaudRate
        {
            // Only the adapter module type has a readable rate; every other type gets 0. The rate
            // is read from the adapter once and cached. If the connect or login fails, or the
            // adapter reports a mode not listed, the cache stays 0 and the next read tries again.
            get
            {
                if (NetworkModuleType == NetworkModuleType.TibboDS)
                {
                    if (_baudRate == 0)
                    {
                        // A separate helper session to the adapter, independent of this
                        // connection's socket.
                        var tibbo = new TibboDS(string.Empty);
                        if (tibbo.Connect(IP))
                            if (tibbo.Login(Password))
                            {
                                switch (tibbo.GetBaudrate())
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
                                tibbo.Logout();
                            }
                    }
                    return _baudRate;
                }
                
                return 0;//invalid
            }
            set
            {
                //Find BaudRate
                int newBaudrate = value;
                // Rounds down to the nearest supported rate, with 9600 as the floor: 100000
                // becomes 57600, 38400 stays 38400, and 4800 becomes 9600. Only the adapter module
                // type acts on the result; for any other type the value is discarded.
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
                if (NetworkModuleType == NetworkModuleType.TibboDS)
                {
                    SetTibboDsBaudRate(newBaudrate);    
                }
                
                
            }
        }
        /// <summary>
        /// Drops this connection's socket first, then logs in to the adapter, writes the new mode,
        /// resets the adapter and waits for it to accept connections again. A new Connect is needed
        /// afterwards to get a socket back. Nothing is changed if the adapter connect or login
        /// fails.
        /// </summary>
        private void SetTibboDsBaudRate(int newBaudrate)
        {

            Disconnect();
            var tibbo = new TibboDS(string.Empty);
            if (tibbo.Connect(IP))
                if (tibbo.Login(Password))
                {
                    switch (newBaudrate)
                    {
                        case 115200:
                            // Each mode is written at most twice; the result of the second attempt
                            // is not checked.
                            if (!tibbo.SetBaudrate(BaudrateMode.B115200))
                                tibbo.SetBaudrate(BaudrateMode.B115200);
                            break;
                        case 57600:
                            if (!tibbo.SetBaudrate(BaudrateMode.B57600))
                                tibbo.SetBaudrate(BaudrateMode.B57600);
                            break;
                        case 38400:
                            if (!tibbo.SetBaudrate(BaudrateMode.B38400))
                                tibbo.SetBaudrate(BaudrateMode.B38400);
                            break;
                        case 19200:
                            if (!tibbo.SetBaudrate(BaudrateMode.B19200))
                                tibbo.SetBaudrate(BaudrateMode.B19200);
                            break;
                        case 9600:
                            if (!tibbo.SetBaudrate(BaudrateMode.B9600))
                                tibbo.SetBaudrate(BaudrateMode.B9600);
                            break;
                    }
                    // The cache takes the requested rate whether or not the adapter accepted it.
                    _baudRate = newBaudrate;
                    tibbo.Reset();
                    WaitForTibboDsToBeReady();
                }
        }
        /// <summary>
        /// Polls the adapter until Connect succeeds, sleeping 50 ms between attempts, for up
        /// to ReadTimeout per round and RetryCount rounds.
        /// </summary>
        private bool WaitForTibboDsToBeReady()
        {

            // Every Connect attempt in every round uses this one helper object.
            TibboDS tibboDs = new TibboDS(string.Empty);
            bool isConnected = false;
            for (int retryCount = 0; retryCount < RetryCount; retryCount++)
            {

                // Start of the current round, compared against ReadTimeout below.
                int timerVar = Environment.TickCount;

                while (true)
                {
                    try
                    {
                        // An exception from Connect counts as a failed attempt, and polling goes
                        // on.
                        if (tibboDs.Connect(IP))
                        {
                            isConnected = true;
                            break;
                        }
                    }
                    catch
                    {
                    }

                    bool continueOperation = true;
                    int currentTickCount = Environment.TickCount;

                    // Elapsed time is the tick difference when the counter moved forward. A
                    // reading lower than the start is treated as a wrap, and an equal reading lets
                    // the round continue. Example: start 1000, now 3500, ReadTimeout 3000 gives
                    // 2500 < 3000, so another attempt follows after 50 ms.
                    if (currentTickCount > timerVar)
                        continueOperation = (currentTickCount - timerVar) < ReadTimeout;
                    else if (currentTickCount < timerVar)
                        continueOperation = (int.MaxValue - timerVar + currentTickCount) < ReadTimeout;

                    if (!continueOperation)
                        break;

                    Thread.Sleep(50);
                }

                // A successful connect ends all rounds; otherwise the next round restarts the
                // clock. With the defaults of 3 rounds and a ReadTimeout of 3000 ms, the wait
                // lasts about 9 seconds at most, plus the time spent in Connect.
                if (isConnected)
                    break;
            }

            return isConnected;
        }
        /// <summary>
        /// No setup is done here; Connect does all the work.
        /// </summary>
        public override bool Initialize()
        {
            return true;
        }
        public override bool FinalizeConnection()
        {
            return true;
        }

        #region New Echanger Concept using Timer

        /// <summary>
        /// A System.Windows.Forms.Timer raises Tick through the message loop of the thread that
        /// creates it, so every tick, including the blocking wait in TimerOnTick, runs on that
        /// thread. The 10 ms interval is the pause between one receive finishing and the next one
        /// starting.
        /// </summary>
        private void CreateTimer()
        {
            // Replaces the state object made by the field initializer.
            state = new StateObject();
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 10;
            _timer.Tick += TimerOnTick;
            _timer.Start();
            _timer.Enabled = true;

        }

        /// <summary>
        /// Stops the timer for the length of the tick, so receives never overlap. It then starts
        /// one asynchronous receive and blocks until receiveDone is set by its callback, or by the
        /// HdlcPacket GetResult or SendCommandAndGetHdlcResult when they give up. The finally block
        /// restarts the timer whether the receive worked, threw or was skipped.
        /// </summary>
        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            _timer.Enabled = false;
            _timer.Stop();
            try
            {
                // Holding _inRecievingLock keeps the socket check, Receive and the wait together
                // against any other code that takes the same lock.
                lock (_inRecievingLock)
                {

                    if (_socket == null)
                    {
                        return;
                    }
                    // Set by the last receive, so it is cleared before the next one waits on it.
                    receiveDone.Reset();
                    Receive();
                    // There is no timeout: the thread stays here until data arrives, the socket
                    // closes, or a result method sets the event.
                    receiveDone.WaitOne();

                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, "Exception Generated in EthernetConnection class, Read method" + Environment.NewLine + ex.Message);
            }
            finally
            {
                _timer.Enabled = true;
                _timer.Start();
            }
        }

        /// <summary>
        /// Returns first packet and removes it from the list
        /// </summary>
        /// <returns>Returns first packet and removes it from the list</returns>
        private byte[] GetFirstRecievedPacket()
        {
            // Packets are queued in arrival order, so this takes the oldest one; it returns null
            // when the queue is empty.
            if (_recieveDataList.Count == 0)
            {
                return null;
            }
            byte[] result = _recieveDataList[0];
            lock (_recievedDataListLock)
            {
                _recieveDataList.RemoveAt(0);
            }

            return result;
        }

        /// <summary>
        /// Returns packet from 'startIndex' and equal to data inside 'Data' char array
        /// and removes it from the list.
        /// </summary>
        /// <returns>Returns packet from 'startIndex' and equal to data inside 'Data' char
        /// array and removes it from the list.</returns>
        private byte[] GetSpecificRecievedPacket(int startIndex, byte[] compareArray)
        {

            byte[] retVal = null;

            lock (_recievedDataListLock)
            {
                foreach (byte[] data in _recieveDataList)
                {
                    // Packets too short to hold compareArray at startIndex are skipped rather than
                    // failing the copy. Example: startIndex 2 with compareArray {0x10, 0x20}
                    // matches a packet {0x7E, 0x01, 0x10, 0x20, ...} and skips any packet shorter
                    // than 4 bytes.
                    if (data.Length < startIndex + compareArray.Length)
                        continue;

                    byte[] dataToCompare = new byte[compareArray.Length];
                    Array.Copy(data, startIndex, dataToCompare, 0, compareArray.Length);

                    bool ok = true;
                    for (int i = 0; i < compareArray.Length; i++)
                    {
                        if (compareArray[i] != dataToCompare[i])
                        {
                            ok = false;
                            break;
                        }
                    }

                    if (ok)
                    {
                        retVal = data;
                        // Removing from the list while enumerating it is followed at once by
                        // break, so the enumerator is never advanced after the change.
                        _recieveDataList.Remove(data);
                        break;
                    }
                }
            }

            // Null when no queued packet matches; packets that did not match stay queued in their
            // order.
            return retVal;
        }

        /// <summary>
        /// Flushes serial port.
        /// </summary>
        protected override void FlushSerialPort()
        {
            try
            {
                // Both the raw byte repository and the queue of framed packets are emptied, so
                // partial frames are lost along with whole ones.
                lock (_recievedBytesRepositoryLock)
                {
                    _recievedBytesRepository = new byte[0];
                }

                lock (_recievedDataListLock)
                {
                    _recieveDataList.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Sends the command and gets returns.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="clearRecieveDataList">if set to <c>true</c> [clear recieve data list].</param>
        /// <param name="searchStartIndex">Start index of the search.</param>
        /// <param name="compareArray">The byte array to compare.</param>
        /// <param name="retryCountForSend">The retry count for send.</param>
        /// <param name="retryCountForGetHdlcPacket">The retry count for get HDLC packet.</param>
        /// <param name="sleepBetweenGetResult">The sleep between get result.</param>
        /// <param name="packetRecieveMode">if set to <c>true</c> [packet recieve mode].</param>
        /// <returns>
        /// A <see cref="string"/> contains the result returned from the other side or
        /// null if no result returned.
        /// </returns>
        public override string SendCommandAndGetResult(string command, bool clearRecieveDataList = false, int searchStartIndex = 0, byte[] compareArray = null, int retryCountForSend = 1,
            int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100, bool packetRecieveMode = true)
        {
            // Each send round flushes stale input (except on the first round, unless
            // clearRecieveDataList asks for it) and sends the command. It then polls: sleep, take
            // a queued packet if there is one, otherwise frame any raw bytes so that a later poll
            // can find them.
            lock (_sendCommandLock)
            {
                // The reply is the oldest packet, or the first one matching compareArray at
                // searchStartIndex, returned as a code page 1252 string with one char per byte.
                // With the defaults (1 send, 5 polls, 100 ms) a silent device yields null after
                // about one second, including the 500 ms pause after the round.
                bool first = true;
                for (int sendRetry = 0; sendRetry < retryCountForSend; sendRetry++)
                {

                    try
                    {
                        if (!first)
                        {
                            Logger.Log(TraceEventType.Verbose, "Retry Sending");
                            FlushSerialPort();
                        }

                        // encodePacket is true here, so the command text is always wrapped by
                        // Owner.Protocol.EncodePacket.
                        SendCommand(command, clearRecieveDataList, true);

                        first = false;

                        for (int i = 0; i < retryCountForGetHdlcPacket; i++)
                        {
                            //Wait for the data to arrive
                            Thread.Sleep(sleepBetweenGetResult);

                            // When packets are queued but none matches compareArray, this poll
                            // frames no new raw bytes; framing waits for a poll that finds the
                            // queue empty.
                            if (_recieveDataList.Count > 0)
                            {
                                byte[] retVal;
                                if (compareArray == null)
                                    retVal = GetFirstRecievedPacket();
                                else
                                    retVal = GetSpecificRecievedPacket(searchStartIndex, compareArray);

                                if (retVal != null)
                                {
                                    return Encoding.GetEncoding(1252).GetString(retVal);
                                }

                            }
                            else
                            {
                                lock (_recievedBytesRepositoryLock)
                                {
                                    if (_recievedBytesRepository.Length > 0)
                                    {
                                        // Framing moves only complete 0x7E-delimited frames into
                                        // the queue, which the next poll then reads.
                                        ProcessRecievedData(packetRecieveMode);
                                    }
                                }
                            }
                        }//for


                    }


                    catch (Exception ex)
                    {
                        Logger.Log(TraceEventType.Error, ex.Message);
                    }

                    // This pause follows every unsuccessful round, including the last one.
                    Thread.Sleep(500);

                }//for
            }
            return null;
        }

        /// <summary>
        /// Sends the command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="clearRecieveDataList">if set to <c>true</c> [clear recieve data list].</param>
        /// <param name="encodePacket">if set to <c>true</c> [encode packet].</param>
        public override void SendCommand(string command, bool clearRecieveDataList, bool encodePacket, bool hasHeaderAndCrc = true)
        {
            // The flush happens before the send lock is taken.
            if (clearRecieveDataList)
            {
                FlushSerialPort();
            }
            lock (_sendCommandLock)
            {
                // Three encodings. When encodePacket is true, the protocol's framing is used. When
                // hasHeaderAndCrc is true, the characters are sent as code page 1252 bytes.
                // Otherwise the text is read as hex digits, so "0A1F" sends the two bytes 0x0A and
                // 0x1F.
                byte[] convertedCommand = encodePacket ? Owner.Protocol.EncodePacket(command) : (hasHeaderAndCrc ? Encoding.GetEncoding(1252).GetBytes(command) : StringToByteArray(command));
                Write(convertedCommand, 0, convertedCommand.Length);
            }
        }

        /// <summary>
        /// Reads pairs of hex digits. An odd-length string yields an empty array, and a non-hex
        /// pair throws FormatException from Convert.ToByte.
        /// </summary>
        private static byte[] StringToByteArray(String hex)
        {
            List<byte> returnBytes = new List<byte>();
            if (hex.Length % 2 == 0)
            {
                for (int i = 0; i < hex.Length - 1; i += 2)
                    returnBytes.Add(Convert.ToByte(hex.Substring(i, 2), 16));
            }
            return returnBytes.ToArray();
        }

        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="packetRecieveMode">if set to <c>true</c> [packet recieve mode].</param>
        /// <param name="retryCountForHdlcPacket">The retry count for HDLC packet.</param>
        /// <param name="sleepBetweenGetResult">The sleep between get result.</param>
        /// <param name="searchStartIndex">Start index of the search.</param>
        /// <param name="compareArray">The byte array to compare.</param>
        /// <returns>A <see cref="string"/> contains the result returned from the other side or
        /// null if no result returned.</returns>
        public override string GetResult(out byte[] buffer, bool packetRecieveMode, int retryCountForHdlcPacket = 5,
                                int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null)
        {
            // buffer stays empty unless a packet is found. This method takes no send lock and
            // sends nothing; it only waits, sleeping before each of the retryCountForHdlcPacket
            // polls.
            buffer = new byte[0];

            for (int i = 0; i < retryCountForHdlcPacket; i++)
            {
                //Wait for the data to arrive
                Thread.Sleep(sleepBetweenGetResult);

                if (_recieveDataList.Count > 0)
                {
                    byte[] retVal;
                    if (compareArray == null)
                        retVal = GetFirstRecievedPacket();
                    else
                        retVal = GetSpecificRecievedPacket(searchStartIndex, compareArray);

                    if (retVal != null)
                    {
                        HdlcPacket hdlcPacket;
                        // buffer holds the raw packet unless the protocol is Hdlc and the packet
                        // parses, in which case it holds the payload. The returned string always
                        // covers the raw packet, flag bytes included.
                        buffer = retVal;
                        if (Owner.Protocol is Hdlc)
                        {
                            if (TryParse(retVal, 0, retVal.Length, out hdlcPacket))
                            {
                                buffer = hdlcPacket.GetData();
                            }
                        }
                        return Encoding.GetEncoding(1252).GetString(retVal);
                    }
                }
                else
                {
                    // The length test is unlocked; ProcessRecievedData takes the repository lock
                    // itself.
                    if (_recievedBytesRepository.Length > 0)
                    {
                        ProcessRecievedData(packetRecieveMode);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <param name="test">The test.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="packetRecieveMode">if set to <c>true</c> [packet recieve mode].</param>
        /// <param name="retryCountForHdlcPacket">The retry count for HDLC packet.</param>
        /// <param name="sleepBetweenGetResult">The sleep between get result.</param>
        /// <param name="searchStartIndex">Start index of the search.</param>
        /// <param name="compareArray">The byte array to compare.</param>
        /// <returns>
        /// A <see cref="string" /> contains the result returned from the other side or
        /// null if no result returned.
        /// </returns>
        public override HdlcPacket GetResult(int test, out byte[] buffer, bool packetRecieveMode, int retryCountForHdlcPacket = 5, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null)
        {
            // Checks the queue before sleeping, so a packet that is already waiting is returned
            // without delay. A dequeued packet that fails to parse or has an empty payload is
            // dropped and polling moves on; only a parsed packet with data is returned, with its
            // payload in buffer.
            buffer = new byte[0];

            for (int i = 0; i < retryCountForHdlcPacket; i++)
            {
                //Wait for the data to arrive

                if (_recieveDataList.Count > 0)
                {
                    byte[] retVal;
                    if (compareArray == null)
                        retVal = GetFirstRecievedPacket();
                    else
                        retVal = GetSpecificRecievedPacket(searchStartIndex, compareArray);

                    if (retVal != null)
                    {
                        HdlcPacket hdlcPacket = null;
                        if (TryParse(retVal, 0, retVal.Length, out hdlcPacket))
                        {
                            buffer = hdlcPacket.GetData();
                        }

                        // When parsing fails, buffer is still the empty array from the start of
                        // the method, so this test rejects that case too.
                        if ((buffer != null) && (buffer.Length != 0))
                        {
                            return hdlcPacket;
                        }
                    }
                }
                else
                {
                    if (_recievedBytesRepository.Length > 0)
                    {
                        ProcessRecievedData(packetRecieveMode);
                    }
                }
                Thread.Sleep(sleepBetweenGetResult);
            }
            // Releases a timer tick that may be blocked in TimerOnTick, so the tick can finish and
            // restart the timer after a failed wait.
            receiveDone.Set();
            return null;
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Returns the first item that contains itemName as an ordinal, case-sensitive substring,
        /// or String.Empty if none does; an empty itemName matches the first item.
        /// </summary>
        private static string GetDevInfoItem(IList<string> items, string itemName)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].IndexOf(itemName, StringComparison.Ordinal) >= 0)
                {
                    return items[i];
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Determines if received data is invalid or equals to none.
        /// </summary>
        /// <param name="description">The description.</param>
        /// <returns>Returns one of CommunicationModuleExceptions.</returns>
        private Exception ExceptionHelper(string description)
        {
            // ReceiveCallback sets _recievebyteFlag whenever bytes arrive, and ProcessRecievedData
            // clears it when it cuts a frame. So true means bytes came in without forming a frame
            // since the last one, and false means none arrived since then. The exception is
            // returned, not thrown.
            if (_recievebyteFlag)
            {
                return new InvalidRecordException(description + " : Invalid Received Data");
            }
            return new HardwareException(description + " : No Data");
        }

        /// <summary>
        /// Each byte is written as a decimal number preceded by a space, so {1, 255} gives " 1
        /// 255". An exception, for example from a null packet, yields an empty string.
        /// </summary>
        private string CreatePacketLogString(byte[] packet)
        {
            string value = string.Empty;
            try
            {
                foreach (byte b in packet)
                {
                    value = value + " " + b;
                }
                return value;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Determines whether [is valid firmware file] [the specified input file].
        /// </summary>
        /// <param name="inputFile">The input file.</param>
        /// <param name="dataFile">The data file.</param>
        /// <returns>
        /// 	<c>true</c> if [is valid firmware file] [the specified input file]; otherwise, <c>false</c>.
        /// </returns>
        private bool IsValidFirmwareFile(byte[] inputFile, out byte[] dataFile)
        {
            // The first 256 bytes are a header of '-'-separated text fields and the rest is the
            // image; dataFile receives the image even when the check fails. Files shorter than 256
            // bytes return false with an empty dataFile.
            try
            {
                if (inputFile.Length < 256)
                {
                    dataFile = new byte[0];
                    return false;
                }
                dataFile = new byte[inputFile.Length - 256];
                var fileHeader = new byte[256];
                Array.Copy(inputFile, fileHeader, 256);
                Array.Copy(inputFile, 256, dataFile, 0, inputFile.Length - 256);
                string[] fileHeaderArray = Encoding.GetEncoding(1252).GetString(fileHeader).Split('-');
                // Fields 0 and 3 must equal fixed names. Field 4, with every '*' removed, must be
                // a decimal number equal to the CRC-16 of the image, so a field 4 of "4660**" is
                // read as 4660.
                if (fileHeaderArray[0].Equals("Dorvinex") && fileHeaderArray[3].Equals("GUARDE2"))
                {
                    int crc = Convert.ToInt32(fileHeaderArray[4].Replace("*", String.Empty));
                    //if GuardE2 Firmware

                    var actualCrc = CreateCrc16(dataFile, 0, dataFile.Length);
                    if (actualCrc == crc)
                    {
                        return true;
                    }
                }
                return false;

            }
            catch (Exception ex)
            {
                // A header with too few fields, or a CRC field that is not a number, throws; the
                // connection is then dropped and the exception rethrown.
                Logger.Log(TraceEventType.Error, ex.Message);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Every 0x7E byte is recorded, and each pair of consecutive recorded flags bounds one
        /// frame, flags included, which is appended to the packet queue. A closing flag is not
        /// reused as the next frame's opening flag. Bytes before the opening flag and after the
        /// closing flag stay in the repository, so stray bytes and an unfinished frame wait for
        /// more data.
        /// </summary>
        private void ProcessRecievedData(bool packetRecieveMode = true)
        {
            //Process recieved data to pack it into packages
            var startIndexes = new List<int>();
            lock (_recievedBytesRepositoryLock)
            {
                for (int i = 0; i < _recievedBytesRepository.Length; i++)
                {
                    if (_recievedBytesRepository[i] == (byte)0x7e)
                    {
                        startIndexes.Add(i);
                    }
                }
                // Example: a repository of {0x01, 0x7E, 0xAA, 0x7E, 0x02, 0x7E} has flags at 1, 3
                // and 5. The frame {0x7E, 0xAA, 0x7E} is queued and the repository becomes {0x01,
                // 0x02, 0x7E}. The remaining flag index 5 drops by the frame length 3 to 2, where
                // that 0x7E now sits, and with one flag left the loop stops.
                while (startIndexes.Count > 1)
                {
                    //Extract first frame
                    var buffer = new byte[startIndexes[1] - startIndexes[0] + 1];
                    Array.Copy(_recievedBytesRepository, startIndexes[0], buffer, 0, buffer.Length);
                    _recieveDataList.Add(buffer);
                    // Tells ExceptionHelper that the received bytes did form a frame.
                    _recievebyteFlag = false;

                    // extract unused beginning packet
                    var beginBuffer = new byte[0];
                    var endBuffer = new byte[0];

                    if (startIndexes[0] > 0)
                    {
                        beginBuffer = new byte[startIndexes[0]];
                        Array.Copy(_recievedBytesRepository, 0, beginBuffer, 0, beginBuffer.Length);
                    }

                    // Bytes after the closing flag, if there are any.
                    if (startIndexes[1] < _recievedBytesRepository.Length - 1)
                    {
                        endBuffer = new byte[_recievedBytesRepository.Length - 1 - startIndexes[1]];
                        Array.Copy(_recievedBytesRepository, startIndexes[1] + 1, endBuffer, 0, endBuffer.Length);
                    }
                    // Truncate recieved data
                    _recievedBytesRepository = new byte[0];
                    if (beginBuffer.Length > 0)
                    {
                        // The bytes that came before the frame are kept.
                        Array.Resize(ref _recievedBytesRepository, beginBuffer.Length);
                        Array.Copy(beginBuffer, 0, _recievedBytesRepository, 0, beginBuffer.Length);
                    }
                    if (endBuffer.Length > 0)
                    {
                        int length = _recievedBytesRepository.Length;
                        Array.Resize(ref _recievedBytesRepository, length + endBuffer.Length);
                        Array.Copy(endBuffer, 0, _recievedBytesRepository, length, endBuffer.Length);
                    }
                    // Both flags of the frame just cut are consumed.
                    startIndexes.RemoveAt(0);
                    startIndexes.RemoveAt(0);

                    /* Decrease buffer size to support Service Bus Protocol Extra
                       characters*/
                    for (int i = 0; i < startIndexes.Count; i++)
                    {
                        // Shifting each later index by the frame length keeps it on the same byte
                        // in the rebuilt repository, because the leading bytes stay in front.
                        startIndexes[i] = startIndexes[i] - buffer.Length;
                    }
                }

            }
        }

        /// <summary>
        /// Sends the command and get HDLC result.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="data">The data.</param>
        /// <param name="clearRecieveDataList">if set to <c>true</c> [clear recieve data list].</param>
        /// <param name="retryCountForSend">The retry count for send.</param>
        /// <param name="retryCountForGetHdlcPacket">The retry count for get HDLC packet.</param>
        /// <param name="sleepBetweenGetResult">The sleep between get result.</param>
        /// <returns></returns>
        public override HdlcPacket SendCommandAndGetHdlcResult(byte[] command, out byte[] data, bool clearRecieveDataList,
                                                      int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5,
                                                      int sleepBetweenGetResult = 100)
        {
            // Uses the same send-and-poll rounds as SendCommandAndGetResult, but always takes the
            // oldest queued packet and returns it only if it parses with a valid length and CRC. A
            // packet that fails is dropped and polling continues; data receives the parsed
            // payload.
            data = new byte[0];
            lock (_sendCommandLock)
            {
                bool first = true;
                for (int sendRetry = 0; sendRetry < retryCountForSend; sendRetry++)
                {

                    try
                    {
                        if (!first)
                        {
                            Logger.Log(TraceEventType.Verbose, "Retry Sending");
                            FlushSerialPort();
                        }
                        // The bytes become a code page 1252 string because SendCommand takes text;
                        // SendCommand then passes that text to the protocol encoder.
                        string com = Encoding.GetEncoding(1252).GetString(command);
                        SendCommand(com, clearRecieveDataList, true);

                        first = false;

                        for (int i = 0; i < retryCountForGetHdlcPacket; i++)
                        {
                            //Wait for the data to arrive
                            Thread.Sleep(sleepBetweenGetResult);

                            if (_recieveDataList.Count > 0)
                            {
                                //If data present, get it

                                byte[] retVal = GetFirstRecievedPacket();

                                HdlcPacket hdlcPacket;
                                if (retVal != null && TryParse(retVal, 0, retVal.Length, out hdlcPacket))
                                {
                                    data = hdlcPacket.GetData();
                                    return hdlcPacket;
                                }
                            }
                            else
                            {
                                lock (_recievedBytesRepositoryLock)
                                {
                                    if (_recievedBytesRepository.Length > 0)
                                    {
                                        ProcessRecievedData();
                                    }
                                }
                            }
                        }//for


                    }


                    catch (Exception ex)
                    {
                        Logger.Log(TraceEventType.Error, ex.Message);
                    }

                    Thread.Sleep(500);

                }//for
            }
            // After every round has failed, releases a timer tick that may be blocked waiting on
            // receiveDone.
            receiveDone.Set();
            return null;
        }

        /// <summary>
        /// Starts one asynchronous read of up to 512 bytes into state.buffer. It returns at once,
        /// and ReceiveCallback runs when data arrives or the socket closes.
        /// </summary>
        private void Receive()
        {
            // Begin receiving the data from the remote device.
            try
            {
                _socket.BeginReceive(state.buffer, 0, 512, SocketFlags.None,
                                     new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the append is made under _recievedBytesRepositoryLock,
        /// which keeps it from interleaving with framing in the command methods. A read of zero
        /// bytes, meaning the peer closed its side, appends nothing.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the client socket 
                // from the asynchronous state object.
                state = (StateObject)ar.AsyncState;
                // Read data from the remote device.
                int bytesRead = _socket.EndReceive(ar);

                if (bytesRead > 0)
                {
                    lock (_recievedBytesRepositoryLock)
                    {
                        _recievebyteFlag = true;
                        if (_recievedBytesRepository == null)
                        {
                            _recievedBytesRepository = new byte[0];
                        }
                        Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                        Logger.Log(TraceEventType.Verbose, CreatePacketLogString(state.buffer));
                        int length = _recievedBytesRepository.Length;
                        // Grows the repository by bytesRead and copies the new bytes to its end:
                        // 10 stored bytes plus 6 read gives 16, with the new ones at indexes 10 to
                        // 15.
                        Array.Resize(ref _recievedBytesRepository, length + bytesRead);
                        Array.Copy(state.buffer, 0, _recievedBytesRepository, length, bytesRead);
                    }
                }


            }
            catch (Exception)
            {
                // Disconnect closes the socket under the pending receive, which ends it here.
                if (_socket != null && _socket.Connected)
                    throw;
            }
            finally
            {
                // Signal that all bytes have been received.
                receiveDone.Set();
            }
        }

        /// <summary>
        /// Wraps Parse: any exception, from unescaping, the length test or the CRC test, is logged
        /// and turned into false with a null result.
        /// </summary>
        public static bool TryParse(byte[] buffer, int offset, int count, out HdlcPacket result)
        {
            try
            {
                result = Parse(buffer, offset, count);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(TraceEventType.Error, ex.Message);
                result = null;
                return false;
            }
        }
        /// <summary>
        /// buffer must hold one whole frame including its opening and closing flag bytes, since
        /// HdlcToBytes skips the first and last byte.
        /// </summary>
        public static HdlcPacket Parse(byte[] buffer, int offset, int count)
        {
            var frame = HdlcToBytes(buffer, offset, count);

            var result = new HdlcPacket(frame);

            // The unescaped frame must be exactly 7 bytes longer than the data length the packet
            // reports, and it must then also pass the CRC test.
            if (frame.Length - 7 != result.DataLength)
                throw new InvalidDataInRecordException("Invalid Packet Lenght : " + Encoding.GetEncoding(1252).GetString(buffer));

            if (!PacketCrcIsValid(frame))
                throw new InvalidDataInRecordException("Invalid Packet Crc : " + Encoding.GetEncoding(1252).GetString(buffer));

            return result;
        }
        /// <summary>
        /// Drops the first and last byte of the span, which are the flags, and undoes byte
        /// stuffing: 0x7D 0x5D becomes 0x7D, and 0x7D 0x5E becomes 0x7E. Example: {0x7E, 0x01,
        /// 0x7D, 0x5E, 0x02, 0x7E} yields {0x01, 0x7E, 0x02}.
        /// </summary>
        private static byte[] HdlcToBytes(IList<byte> buffer, int offset, int count)
        {
            var frame = new List<byte>();

            int i = 1;

            while (i < count - 1)
            {
                if (buffer[i + offset] == 0x7D)
                {
                    i++;

                    byte code = buffer[i + offset];

                    // An escape followed by any other code is dropped along with that code.
                    if (code == 0x5D)
                        frame.Add(0x7D);
                    else if (code == 0x5E)
                        frame.Add(0x7E);
                }
                else
                    frame.Add(buffer[i + offset]);

                i++;
            }

            return frame.ToArray();
        }
        /// <summary>
        /// The CRC is stored low byte first, so a computed 0x1234 must appear as 0x34 followed by
        /// 0x12 at the end of the frame.
        /// </summary>
        private static bool PacketCrcIsValid(IList<byte> buffer)
        {
            // The two last bytes are the CRC value.
            var crc = CreateCrc16(buffer, 0, buffer.Count - 2);

            byte high = (byte)(crc >> 8 & 0xFF);
            byte low = (byte)(crc & 0xFF);

            var lastIndex = buffer.Count - 2;

            return (buffer[lastIndex] == low && buffer[lastIndex + 1] == high);
        }
        /// <summary>
        /// Bitwise reflected CRC-16: start at 0xFFFF, XOR in each byte, then eight times shift
        /// right and XOR 0xA001 whenever the bit shifted out was 1. The loop runs from offset up to
        /// count, and every caller here passes offset 0, so count is the number of bytes covered.
        /// An empty range returns 0xFFFF.
        /// </summary>
        private static ushort CreateCrc16(IList<byte> buffer, int offset, int count)
        {
            const ushort polynomial = 0xA001;

            ushort crc = 0xFFFF;

            for (int i = offset; i < count; ++i)
            {
                crc ^= buffer[i];

                for (int j = 0; j < 8; ++j)
                {
                    ushort tmp = crc;

                    crc = (ushort)(crc >> 1);

                    if ((tmp & 0x0001) != 0)
                        crc ^= polynomial;
                }
            }

            return crc;
        }

        /// <summary>
        /// Returns seven bytes: the year's low byte, then its high byte, then month, day, hour,
        /// minute and second. Example: year 4095 is hex FFF, so the first two bytes are 0xFF and
        /// 0x0F.
        /// </summary>
        public byte[] DateTimeToBytesGuardE2(DateTime value)
        {
            var yearAsHex = value.Year.ToString("X");
            // The last two hex digits form the low byte and any digits before them form the high
            // byte, so this split needs a year of at least three hex digits.
            string first = yearAsHex.Substring(yearAsHex.Length - 2, 2);
            string second = (yearAsHex.Substring(0, yearAsHex.Length - 2));


            return new[]
            {
                (byte) (Convert.ToInt32(first, 16)),
                (byte) (Convert.ToInt32(second, 16)),
                Convert.ToByte(value.Month),
                Convert.ToByte(value.Day),
                Convert.ToByte(value.Hour),
                Convert.ToByte(value.Minute),
                Convert.ToByte(value.Second),
            };

        }
        /// <summary>
        /// Renders the first four bytes as two-digit uppercase hex, with data[0] first: {0x12,
        /// 0xAB, 0x00, 0x07} gives "12AB0007". Each step prepends, so working from index 3 down
        /// leaves data[0] in front.
        /// </summary>
        private static string BytesToNumber(byte[] data)
        {
            string retVal = string.Empty;
            retVal = (data[3].ToString("X2")) + retVal;
            retVal = (data[2].ToString("X2")) + retVal;
            retVal = (data[1].ToString("X2")) + retVal;
            retVal = (data[0].ToString("X2")) + retVal;

            return retVal;
        }
        /// <summary>
        /// Counts unixTime seconds from the Unix epoch and returns a UTC DateTime; 86400 lands one
        /// day after the epoch, and negative values fall before it.
        /// </summary>
        private DateTime FromUnixTime(long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }
        /// <summary>
        /// The first byte becomes the leading part and the next two bytes a five-digit part, and
        /// both are joined in decimal. The bit order inside each hex nibble is reversed before the
        /// bits are concatenated, high nibble first. Example: {0x01, 0x00, 0x01} gives control
        /// nibbles 0000 and 1000, which is 8, and data nibbles 0000 0000 0000 1000, which is 8
        /// padded to 00008, so the result is 800008.
        /// </summary>
        private long ConvertTo3_5Digit(byte[] input)
        {
            // Manual two-digit padding, giving the same text as ToString("X2").
            string inTemp = input[0].ToString("X");
            if (inTemp.Length < 2)
                inTemp = '0' + inTemp;
            string ctrlHex = inTemp;

            inTemp = input[1].ToString("X");
            if (inTemp.Length < 2)
                inTemp = '0' + inTemp;
            string dataHex = inTemp;

            inTemp = input[2].ToString("X");
            if (inTemp.Length < 2)
                inTemp = '0' + inTemp;
            dataHex = dataHex + inTemp;


            string ctrl1 = HexToBinary(ctrlHex[0].ToString());
            ctrl1 = ReverseString(ctrl1);
            string ctrl0 = HexToBinary(ctrlHex[1].ToString());
            ctrl0 = ReverseString(ctrl0);


            var data0 = HexToBinary(dataHex[0].ToString());
            data0 = ReverseString(data0);

            var data10 = HexToBinary(dataHex[1].ToString());
            data10 = ReverseString(data10);

            var data14 = HexToBinary(dataHex[2].ToString());
            data14 = ReverseString(data14);

            var data18 = HexToBinary(dataHex[3].ToString());
            data18 = ReverseString(data18);

            string ctrlPart = Convert.ToInt32(ctrl1 + ctrl0, 2).ToString();
            // dataPart is padded to five digits because 16 bits reach at most 65535. ctrlPart is
            // not padded, so it takes one to three digits.
            string dataPart = Convert.ToInt32(data0 + data10 + data14 + data18, 2).ToString().PadLeft(5, '0');

            return Convert.ToInt64(ctrlPart + dataPart);
        }
        /// <summary>
        /// Expects a single hex digit and returns its four-bit binary form, so "5" gives "0101" and
        /// "0" gives "0000". Only the lowest byte of the parsed value is used.
        /// </summary>
        private static string HexToBinary(string hexValue)
        {
            string binaryval = "";
            byte[] data = BitConverter.GetBytes(UInt64.Parse(hexValue, System.Globalization.NumberStyles.HexNumber));

            binaryval += Convert.ToString(data[0], 2);
            string temp = string.Empty;
            if (binaryval.Length < 4)
            {
                // The loop bound uses the unpadded length, which does not change inside the loop,
                // so exactly 4 minus that length zeros are added.
                for (int i = 0; i < (4 - binaryval.Length); i++)
                {
                    temp += "0";
                }
            }
            binaryval = temp + binaryval;

            return binaryval;
        }

        /// <summary>
        /// Pads to at least four characters with leading zeros, then returns the characters in
        /// reverse order: "0101" becomes "1010" and "1" becomes "1000". Longer input is reversed
        /// without padding.
        /// </summary>
        private string ReverseString(string input)
        {
            string temp = string.Empty;
            if (input.Length < 4)
            {
                for (int i = 0; i < (4 - input.Length); i++)
                {
                    temp += "0";
                }
                input = temp + input;
            }


            string reversed = string.Empty;
            for (int i = input.Length - 1; i > -1; i--)
            {
                reversed += input[i].ToString();
            }
            return reversed;
        }

        #endregion
    }
}
