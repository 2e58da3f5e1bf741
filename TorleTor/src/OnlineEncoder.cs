using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TorleTor.Utilities;

namespace TorleTor
{
    /// <summary>
    /// Main class responsible of handling serial connection
    /// </summary>
    public class OnlineEncoder : IDisposable
    {
        /// <summary>
        /// Local variable to store connection status
        /// </summary>
        private bool _connected;

        /// <summary>
        /// Timeout during lock acquisition (milliseconds)
        /// </summary>
        private const int LockTimeout = 5000;

        /// <summary>
        /// Port Name to be used for serial connection
        /// </summary>
        private readonly string _portName;

        /// <summary>
        /// Serial Port
        /// </summary>
        private SerialPort _serialPort;

        /// <summary>
        /// The buffer size.
        /// </summary>
        private const int MaxPacketSize = 512;

        /// <summary>
        /// The read buffer size.
        /// </summary>
        private const int ReadBufferSize = 200*1024; //200kb

        /// <summary>
        /// The write buffer size.
        /// </summary>
        private const int WriteBufferSize = 8 * 1024; //8kb

        /// <summary>
        /// The baud rate.
        /// </summary>
        private const int BaudRate = 19200;

        /// <summary>
        /// The write timeout.
        /// </summary>
        private const int WriteTimeout = 2000;
        /// <summary>
        /// The read timeout.
        /// </summary>
        private const int ReadTimeout = 3000;

        /// <summary>
        /// Chosen by the constructor used: the port-name constructor sets true, the IP constructor
        /// sets false, and every method branches on it.
        /// </summary>
        private bool _hasSerial = true;
        private string _deviceIp = string.Empty;
        /// <summary>
        /// Port used by the network constructor when none is given.
        /// </summary>
        private int _devicePort = 1001;
        /// <summary>
        /// Gates ReadCallback; Start sets it and Disconnect clears it, so late callbacks exit
        /// without rearming.
        /// </summary>
        private bool _continue;

        private NetworkStream _networkStream;
        private TcpClient _tcpClient;

        /// <summary>
        /// Event would be raised when data recieved from encorder.
        /// </summary>
        public event EventHandler<RecordEvent.RecordEventArgs> GetRecordRaised;

        /// <summary>
        /// Serialises serial DataReceived handlers so two events never read the port at once.
        /// </summary>
        private readonly object _recieveDataListLock = new Object();
        /// <summary>
        /// Serialises network read callbacks while a packet is decoded and the read is rearmed.
        /// </summary>
        private readonly object _getRecordLock = new Object();
        /// <summary>
        /// Bytes read from the network that do not yet make a whole packet.
        /// </summary>
        private readonly List<byte> _received = new List<byte>();

        /// <summary>
        /// Detect connection status
        /// </summary>
        public bool Connected
        {
            get { return _connected; }
            private set { _connected = value; }
        }

        /// <summary>
        /// The error message will be set when an error occurred
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        public OnlineEncoder(string portName, bool enableLog = false, string logFilePath = null)
        {
            _hasSerial = true;

            if (enableLog)
            {
                // Logged before Logger.Enable is set below, so whether it is written depends on
                // the logger's previous state.
                Logger.Log(TraceEventType.Verbose, $"portName : {portName}, enableLog :{enableLog}, logFilePath : {logFilePath}");
            }

            _portName = portName;

            if (enableLog)
            {
                // Logger settings are global, so the last constructed encoder decides logging for
                // every instance.
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null)
                    Logger.Path = logFilePath;
            }
            else
            {
                Logger.Enable = false;
            }

            Logger.Log(TraceEventType.Verbose, "Create OnlineEncoder in class constructor ");
        }

        public OnlineEncoder(string deviceIp, int devicePort = 1001, bool enableLog = false, string logFilePath = null)
        {
            _hasSerial = false;

            if (enableLog)
            {
                Logger.Log(TraceEventType.Verbose, $"deviceIp : {deviceIp}, devicePort : {devicePort} , enableLog :{enableLog}, logFilePath : {logFilePath}");
            }

            _deviceIp = deviceIp;
            _devicePort = devicePort;
            _continue = false;

            if (enableLog)
            {
                Logger.Enable = true;
                Logger.Level = SourceLevels.All;
                if (logFilePath != null)
                    Logger.Path = logFilePath;
            }
            else
            {
                Logger.Enable = false;
            }

            Logger.Log(TraceEventType.Verbose, "Create OnlineEncoder in class constructor ");
        }

        /// <summary>
        /// The finalizer calls Disconnect, which may touch the serial port or socket from the
        /// finalizer thread.
        /// </summary>
        ~OnlineEncoder()
        {
            Disconnect();
        }

        /// <summary>
        /// Returns null instead of throwing on any connect failure; Connect then reports false.
        /// </summary>
        TcpClient ConnectToServer(IPAddress ipAddress, int port)
        {
            try
            {
                var tcpClient = new TcpClient();
                tcpClient.Connect(ipAddress, port);
                return tcpClient;
            }
            catch (Exception)
            {
                // ignored
            }
            return null;
        }

        private void ReadCallback(IAsyncResult ar)
        {
            // Checked before the lock so callbacks arriving after Disconnect do no work and do not
            // rearm.
            if (!_continue)
                return;

            try
            {
                lock (_getRecordLock)
                {
                    if (ar.AsyncState == null)
                        return;

                    var data = (byte[])ar.AsyncState;

                    // EndRead must be paired with the BeginRead that passed this buffer as its
                    // state.
                    var nBytesRead = _networkStream.EndRead(ar);
                    // The bytes read join any left over from the last read, as a stream may
                    // join packets or split one; 0 bytes on remote close closes the client and
                    // stops reading.
                    _received.AddRange(new ArraySegment<byte>(data, 0, nBytesRead));
                    if (nBytesRead > 0)
                    {
                        // A packet is SOH, address, function, data length, the data and two CRC
                        // bytes; each whole one is copied out and decoded in turn.
                        while (_received.Count >= 4 && _received.Count >= _received[3] + 6)
                        {
                            var receiveBuffer = _received.GetRange(0, _received[3] + 6).ToArray();
                            _received.RemoveRange(0, receiveBuffer.Length);

                            var gnetPlusLib = new GNetPlus(0, 1);
                            if (gnetPlusLib.DecodePacketOnlineEnCoder(ref receiveBuffer))
                            {
                                string recordData =
                                    System.Text.Encoding.ASCII.GetString(receiveBuffer).TrimEnd(new char[1]);

                                if (!string.IsNullOrEmpty(recordData))
                                {
                                    GetRecordRaised?.Invoke(this,
                                        new RecordEvent.RecordEventArgs(new RecordEvent.InstantRecord
                                        {
                                            Data = recordData,
                                            DateTime = DateTime.Now
                                        }));
                                }

                                Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                                _networkStream?.Flush();
                            }
                            else
                            {
                                Logger.Log(TraceEventType.Verbose, "Byte Recieved CRC Error");
                            }
                        }

                        // The next read is armed after each read of data, CRC error or not.
                        _networkStream?.BeginRead(data, 0, data.Length, ReadCallback, data);
                    }
                    else
                    {
                        _networkStream?.Flush();
                        // Closing the client here stops listening; Start must be called again
                        // after reconnecting.
                        _tcpClient?.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, so a failed callback also stops reading without
                // notifying the caller.
                Logger.Log(TraceEventType.Verbose, e.Message);
            }
        }

        /// <summary>
        /// Try to connect to device with given portName as input.
        /// </summary>
        /// <returns>connection result, true: on success, false: on fail</returns>
        public bool Connect()
        {
            try
            {
                Logger.Log(TraceEventType.Verbose, "Connect");
                var result = false;
                if (_hasSerial)
                {
                    _serialPort = new SerialPort
                    {
                        PortName = _portName,
                        StopBits = StopBits.One,
                        Handshake = Handshake.None,
                        DataBits = 8,
                        RtsEnable = false,
                        DtrEnable = true,
                        BaudRate = BaudRate,
                        Parity = Parity.None,
                        WriteTimeout = WriteTimeout,
                        ReadTimeout = ReadTimeout,
                        ReadBufferSize = ReadBufferSize,
                        WriteBufferSize = WriteBufferSize
                    };

                    SerialPortEvents.Watch(_serialPort);
                    _serialPort.ErrorReceived += SerialPortOnErrorReceived;
                    _serialPort.DataReceived += SerialPortOnDataReceived;

                    // If Open throws, the catch below disconnects and rethrows, so callers see the
                    // exception, not false.
                    _serialPort.Open();
                    result = _serialPort.IsOpen;
                }
                else
                {
                    // IPAddress.Parse throws on a malformed address, which reaches the same
                    // disconnect-and-rethrow path.
                    _tcpClient = ConnectToServer(IPAddress.Parse(_deviceIp), _devicePort);
                    // Network mode only connects; reading begins only when Start is called.
                    result = _tcpClient?.Connected ?? false;
                }

                Connected = result;
                return result;
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, e.Message);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Disconnect and close serialPort (can be connected again with Connect method)
        /// </summary>
        /// <returns>result of closing serialmethod</returns>
        public bool Disconnect()
        {
            try
            {
                Logger.Log(TraceEventType.Verbose, "Disconnect");
                if (_hasSerial)
                {
                    // In serial mode Disconnect and Dispose are the same, and Dispose releases the
                    // port so Connect can recreate it.
                    Dispose();
                }
                else
                {
                    // Network mode returns true even if Stop did nothing; serial mode always falls
                    // through to false.
                    Stop();
                    _continue = false;
                    Connected = false;
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error, e.Message);
                ErrorMessage = e.Message + " - Inner exception : " + (e.InnerException?.Message ?? "-");
            }

            return false;
        }

        public bool Start()
        {
            // Set before the connection check, so it stays true even when no read is started and
            // true is still returned.
            _continue = true;

            if (_tcpClient?.Connected ?? false)
            {
                _networkStream = _tcpClient?.GetStream();

                // A 1024-byte buffer is reused for every read; ReadCallback gathers its packets,
                // starting from none, so a part left by an earlier connection is not joined on.
                _received.Clear();
                var data = new byte[1024];
                _networkStream?.BeginRead(data, 0, data.Length, ReadCallback, data);
            }
            
            return true;
        }

        private void Stop()
        {
            _tcpClient?.Close();
            _networkStream?.Close();
        }

        /// <summary>
        /// Re-subscribing after unsubscribing keeps exactly one DataReceived handler, even if it
        /// had been removed.
        /// </summary>
        private void SerialPortOnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (_serialPort != null)
            {
                _serialPort.DataReceived -= SerialPortOnDataReceived;
                _serialPort.DataReceived += SerialPortOnDataReceived;
                // Reopens the port after a line error; an exception from Open is raised on the
                // event thread.
                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }
            }
        }

        /// <summary>
        /// If <c>true</c> activate event receiving from SerialClient. Otherwise stop receiving
        /// </summary>
        /// <param name="activate"></param>
        /// <returns></returns>
        public bool SerialDataReceivingActivate(bool activate)
        {
            if (_serialPort == null)
                return false;

            if (activate)
            {
                // Subscribing again while already active adds a second handler, and each data
                // event is then handled twice.
                _serialPort.DataReceived += SerialPortOnDataReceived;
            }
            else
            {
                _serialPort.DataReceived -= SerialPortOnDataReceived;
            }
            return true;
        }

        #region IDisposable

        public void Dispose()
        {
            // Only the serial path frees resources here; in network mode Disconnect stops the
            // socket.
            if (_hasSerial && _serialPort != null)
            {
                _serialPort.DataReceived -= SerialPortOnDataReceived;
                _serialPort.ErrorReceived -= SerialPortOnErrorReceived;
                _serialPort.Close();
                _serialPort.Dispose();
                _serialPort = null;
            }
            else if (!_hasSerial)
            {
                // Dispose and Disconnect call each other only when _hasSerial differs, so this
                // does not recurse.
                Disconnect();
            }

            _connected = false;
        }

        #endregion IDisposable

        /// <summary>
        /// Method would be automatically called when data received from encoder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="serialDataReceivedEventArgs"></param>
        private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            var lockTaken = false;
            try
            {
                // Short pause so the rest of the packet arrives before BytesToRead is sampled.
                Thread.Sleep(50);
                // Waits up to LockTimeout ms; if the lock is not taken, this event's bytes stay in
                // the port buffer for the next event.
                lockTaken = Monitor.TryEnter(_recieveDataListLock, LockTimeout);
                if (lockTaken)
                {
                    var bytes = new byte[_serialPort.BytesToRead];
                    _serialPort.Read(bytes, 0, bytes.Length);

                    // Everything available is read first, so a read that is not exactly 15 bytes
                    // discards all of it, including any joined packets.
                    if (bytes.Length != 15)
                        return;

                    var gnetPlusLib = new GNetPlus(0, 1);
                    // DecodePacketOnlineEnCoder may replace the array through ref; the decoded
                    // bytes are then taken as ASCII.
                    if (gnetPlusLib.DecodePacketOnlineEnCoder(ref bytes))
                    {
                        string recordData = System.Text.Encoding.ASCII.GetString(bytes).TrimEnd(new char[1]);

                        if (!string.IsNullOrEmpty(recordData))
                        {
                            GetRecordRaised?.Invoke(this, new RecordEvent.RecordEventArgs(
                                new RecordEvent.InstantRecord
                                {
                                    Data = recordData,
                                    DateTime = DateTime.Now
                                }));
                        }

                        Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                    }
                    else
                    {
                        Logger.Log(TraceEventType.Verbose, "Byte Recieved CRC Error");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(TraceEventType.Error,
                    "Exception Generated in SerialConnection class, Read method" + Environment.NewLine +
                    e.Message);
                return;
            }
            finally
            {
                // Exit only if the lock was taken, so a timed-out wait does not release a lock
                // this thread never held.
                if (lockTaken)
                    Monitor.Exit(_recieveDataListLock);
            }
        }
    }
}
