/*
 * Opens a serial port per port name and shares it among every connection that uses that name,
 * through a static registry guarded by one lock. It frames the bytes that arrive into packets and
 * answers send-and-wait calls. Connect finds or creates the registry entry, attaches the receive
 * handler and opens the port only if it is closed, then flushes. Write marks the writing instance
 * as the entry's LastWriter, and the receive handler passes incoming bytes on to that instance's
 * byte repository. The polling methods cut that repository into packets with ProcessRecievedData
 * and take the first packet, or the one that matches. HDLC frames are unstuffed and checked for
 * length and CRC before their data is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorleTor.Utilities;

namespace TorleTor
{
    /// <summary>
    /// Serial implementation of NewConnection. Instances with the same port number share one
    /// SerialPort, its registry entry and that entry's lock objects.
    /// </summary>
    public class NewSerialConnection2 : NewConnection
    {
        /// <summary>
        /// Set by CreateAndOpenSerialPort, possibly to a port another instance created and still
        /// holds; Disconnect clears it.
        /// </summary>
        private SerialPort _serialPort;
        private const int RetryCountConnect = 6;
        /// <summary>
        /// Write sends buffers of at least this many bytes in chunks of this size, with 5 ms pauses
        /// between chunks.
        /// </summary>
        public int MaxPacketSize = 512;
        private const int MaxPointer = 0xE5FF;
        private const int MaxEventCountDump = 0xb4;
        /// <summary>
        /// Backing value for RetryCount, default 5.
        /// </summary>
        private int _retryCount = 5;
        /// <summary>
        /// Counts subscriptions made through the DataReceived event below; the add accessor allows
        /// at most one.
        /// </summary>
        public int DataRecievedSubscribedCount { get; set; }
        private int _portNumber;
        private int _baudRate;
        private Parity _parity;

        /// <summary>
        /// Forwards subscribers to the underlying SerialPort.DataReceived, separately from the
        /// handler that Connect attaches. Both accessors do nothing while no port exists, so a
        /// subscription made before Connect is dropped and not counted.
        /// </summary>
        public new
            event SerialDataReceivedEventHandler DataReceived
        {
            add
            {
                if (_serialPort == null)
                    return;
                // The count is raised before the check, so a second add throws without attaching
                // its handler and leaves the count at 2.
                DataRecievedSubscribedCount++;
                if (DataRecievedSubscribedCount > 1)
                {
                    throw new MemberAccessException("DataReceived is subscribed more than 1");
                }
                _serialPort.DataReceived += value;
            }
            remove
            {
                if (_serialPort == null)
                    return;
                // The count never goes below zero. The handler is detached before the check, so
                // removal still takes effect even when it then throws, for example with a count of
                // 2 that drops to 1.
                if (DataRecievedSubscribedCount > 0)
                {
                    DataRecievedSubscribedCount--;
                }
                _serialPort.DataReceived -= value;
                if (DataRecievedSubscribedCount > 0)
                {
                    throw new MemberAccessException("DataReceived is subscribed more than 1");
                }
            }
        }

        /// <summary>
        /// Only read when the port name is built ("COM" + number) in CreateAndOpenSerialPort;
        /// changing it after that does not move an open connection.
        /// </summary>
        public int PortNumber
        {
            get
            {
                return _portNumber;
            }
            set
            {
                _portNumber = value;
            }
        }

        /// <summary>
        /// Copied onto the SerialPort both when the port is created and when an existing one is
        /// reused.
        /// </summary>
        public Parity Parity
        {
            get
            {
                return _parity;
            }
            set
            {
                _parity = value;
            }
        }

        /// <summary>
        /// Shared by all instances in the process; it guards every lookup, add and remove on
        /// _serialPortsList.
        /// </summary>
        private static object _serialPortsListLock = new object();
        /// <summary>
        /// Registry of ports by name: each entry holds the SerialPort, its name in Data, the lock
        /// objects handed to connections, and an Initialized flag.
        /// </summary>
        private static List<NewPortData> _serialPortsList = new List<NewPortData>();


        /// <summary>
        /// Linear search by name under the registry lock, returning the first match or null when
        /// the port is not listed.
        /// </summary>
        private NewPortData GetFromActiveSerialPortsList(string portName)
        {
            lock (_serialPortsListLock)
            {
                NewPortData result = null;
                for (int i = 0; i < _serialPortsList.Count; i++)
                {

                    if ((_serialPortsList[i].Data == portName))
                    {
                        result = _serialPortsList[i];
                        break;
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Sets the flag on the first entry with the given name; an unlisted name changes nothing.
        /// </summary>
        protected void SetInitializedStateInActiveSerialPortsList(string portName, bool initializedState)
        {
            lock (_serialPortsListLock)
            {
                for (int i = 0; i < _serialPortsList.Count; i++)
                {

                    if ((_serialPortsList[i].Data == portName))
                    {
                        _serialPortsList[i].Initialized = initializedState;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Either builds a new, still closed SerialPort and lists it, or reuses the listed one. In
        /// both cases the instance then adopts the entry's lock objects and Initialized flag, so
        /// all instances on one port serialize through the same locks.
        /// </summary>
        private void CreateAndOpenSerialPort()
        {
            try
            {
                // For example, PortNumber 3 gives "COM3", which is the registry key.
                string portName = "COM" + PortNumber;

                NewPortData activeSerialPortsListData = GetFromActiveSerialPortsList(portName);
                if (activeSerialPortsListData == null)
                {
                    //یک پورت سریالی برای ارتباط با ساعت ایجاد می کنیم
                    _serialPort = new SerialPort
                    {
                        PortName = portName,
                        StopBits = StopBits.One,
                        Handshake = Handshake.None,
                        DataBits = 8,
                        RtsEnable = true,
                        DtrEnable = true,
                        BaudRate = this.BaudRate,
                        Parity = this.Parity,
                        WriteTimeout = this.WriteTimeout,
                        ReadBufferSize = ReadBufferSize,
                        WriteBufferSize = WriteBufferSize
                    };

                    SerialPortEvents.Watch(_serialPort);
                    activeSerialPortsListData = new NewPortData(new object(), new object(), new object(), new object(), _serialPort, portName, false);
                    lock (_serialPortsListLock)
                    {
                        _serialPortsList.Add(activeSerialPortsListData);
                    }
                }
                else
                {
                    // A reused port keeps its other settings. Only baud rate, parity and write
                    // timeout are overwritten, and that changes them for every instance sharing
                    // the port.
                    _serialPort = (SerialPort)activeSerialPortsListData.Port;
                    _serialPort.BaudRate = this.BaudRate;
                    _serialPort.Parity = this.Parity;
                    _serialPort.WriteTimeout = this.WriteTimeout;
                }

                ConnectionPortData = activeSerialPortsListData;
                ConnectionPortData.AddActiveNewConnections(this);
                SendCommandLock = activeSerialPortsListData.SendCommandLock;
                GetResultLock = activeSerialPortsListData.GetResultLock;
                SendCommandAndGetResultLock = activeSerialPortsListData.SendCommandAndGetResultLock;
                SendCommandAndGetResultExtendedLock = activeSerialPortsListData.SendCommandAndGetResultExtendedLock;
                // A second instance on an already initialized port starts out initialized as well.
                this.Initialized = activeSerialPortsListData.Initialized;
            }
            catch (Exception exception)
            {
                // Failure tears down whatever was set up and rethrows the original exception to
                // the caller of Connect.
                Logger.Log(TraceEventType.Error, exception.Message);
                Disconnect();
                throw;
            }
        }

        #region Constructors
        /// <summary>
        /// Defaults: COM1, 9600 baud, no parity, 3000 ms read and incomplete-read timeouts, 1000 ms
        /// write timeout.
        /// </summary>
        public NewSerialConnection2()
        {
            _recieveDataList = new List<byte[]>();
            ReadTimeout = 3000;
            ReadInCompleteTimeOut = 3000;
            WriteTimeout = 1000;
            _portNumber = 1;
            _baudRate = 9600;
            _parity = Parity.None;
            DataRecievedSubscribedCount = 0;
        }

        /// <summary>
        /// In this overload the incomplete-read timeout is taken from readTimeOut.
        /// </summary>
        public NewSerialConnection2(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut)
        {
            _recieveDataList = new List<byte[]>();

            ReadTimeout = readTimeOut;
            ReadInCompleteTimeOut = readTimeOut;
            WriteTimeout = writeTimeOut;
            _portNumber = portNumber;
            _baudRate = baudRate;
            _parity = parity;
            DataRecievedSubscribedCount = 0;

            Logger.Log(TraceEventType.Verbose, "Create serial connention with this properties in SerialConnection class constructor: "
                + Environment.NewLine + "Port Name: " + _portNumber + Environment.NewLine + "BaudRate: " + _baudRate + Environment.NewLine + "Parity: "
                + _parity + Environment.NewLine + "ReadTimeout: " + ReadTimeout + Environment.NewLine + "WriteTimeout: " + WriteTimeout + Environment.NewLine);
        }

        /// <summary>
        /// Unlike the previous overload, this one takes the incomplete-read timeout separately.
        /// </summary>
        public NewSerialConnection2(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut,
            int readInCompleteTimeout, int sourceAddress = 1, int destinationAddress = 1)
        {
            _recieveDataList = new List<byte[]>();
            ReadTimeout = readTimeOut;
            WriteTimeout = writeTimeOut;
            ReadInCompleteTimeOut = readInCompleteTimeout;
            _portNumber = portNumber;
            _baudRate = baudRate;
            _parity = parity;
            DataRecievedSubscribedCount = 0;
            Logger.Log(TraceEventType.Verbose, "Create serial connention with this properties in SerialConnection class constructor: "
                + Environment.NewLine + "Port Name: " + _portNumber + Environment.NewLine + "BaudRate: " + _baudRate + Environment.NewLine + "Parity: "
                + _parity + Environment.NewLine + "ReadTimeout: " + ReadTimeout + Environment.NewLine + "WriteTimeout: " + WriteTimeout + Environment.NewLine
                + "ReadInCompleteTimeOut: " + readInCompleteTimeout + Environment.NewLine);
        }

        /// <summary>
        /// Same as the previous overload, and also sets WaitBeforeRead.
        /// </summary>
        public NewSerialConnection2(int portNumber, int baudRate, Parity parity, int readTimeOut, int writeTimeOut,
            int readInCompleteTimeout, int waitBeforeRead, int sourceAddress, int destinationAddress)
        {
            _recieveDataList = new List<byte[]>();
            ReadTimeout = readTimeOut;
            WriteTimeout = writeTimeOut;
            ReadInCompleteTimeOut = readInCompleteTimeout;
            WaitBeforeRead = waitBeforeRead;

            _portNumber = portNumber;
            _baudRate = baudRate;
            _parity = parity;
            DataRecievedSubscribedCount = 0;
            Logger.Log(TraceEventType.Verbose, "Create serial connention with this properties in SerialConnection class constructor: "
                + Environment.NewLine + "Port Name: " + _portNumber + Environment.NewLine + "BaudRate: " + _baudRate + Environment.NewLine + "Parity: "
                + _parity + Environment.NewLine + "ReadTimeout: " + ReadTimeout + Environment.NewLine + "WriteTimeout: " + WriteTimeout + Environment.NewLine
                + "ReadInCompleteTimeOut: " + readInCompleteTimeout + Environment.NewLine);
        }
        #endregion Constructors


        #region CompactProgram Methods
        /// <summary>
        /// فعال سازی پورت سریالی و اتصال
        /// </summary>
        public override void Connect()
        {
            try
            {
                // A port is looked up or created only when this instance holds none, so a Connect
                // after Disconnect goes through the registry again.
                if (_serialPort == null) CreateAndOpenSerialPort();
                // On a port another instance has already opened, this instance attaches no handler
                // and does not reopen it. Its data then arrives through the first instance's
                // handler, which forwards it by LastWriter.
                if (_serialPort != null && !_serialPort.IsOpen)
                {
                    //Add Event				
                    _serialPort.DataReceived += SerialPortOnDataReceived;
                    _serialPort.Open();
                }
                // Runs on every Connect. Besides this instance's buffers, it discards the shared
                // port's driver buffers, which also affects other instances on the port.
                FlushSerialPort();
                Logger.Log(TraceEventType.Verbose, "Connection is Connected, in SerialConnection class,Connect method");
            }
            catch (IOException exception)
            {
                // All three catch blocks log the same message and rethrow, so callers still see
                // the specific exception type.
                Logger.Log(TraceEventType.Error, "Exception during openning connection in SerialConnection class,Connect method:"
                    + Environment.NewLine + exception.Message);
                throw;
            }
            catch (UnauthorizedAccessException exception)
            {
                Logger.Log(TraceEventType.Error, "Exception during openning connection in SerialConnection class,Connect method:"
                   + Environment.NewLine + exception.Message);
                throw;
            }
            catch (Exception exception)
            {
                Logger.Log(TraceEventType.Error, "Exception during openning connection in SerialConnection class,Connect method:"
                   + Environment.NewLine + exception.Message);
                throw;
            }
        }

        /// <summary>
        ///     قطع پورت سریالی و ارتباط با ساعت
        /// </summary>
        public override void Disconnect()
        {
            // Base cleanup runs before the shared port is touched.
            base.Disconnect();
            if (_serialPort != null)
            {
                // Clears this instance's buffers while the port may still be open, so the discard
                // in FlushSerialPort can still reach the driver.
                FlushSerialPort();
                // The port is closed, disposed and unlisted only when the last instance sharing
                // it leaves; until then this instance's handler goes on passing the bytes to the
                // one that wrote last.
                ConnectionPortData?.RemoveActiveNewConnections(this);
                // Counting and closing happen under the registry lock, so a concurrent
                // CreateAndOpenSerialPort lookup cannot obtain an entry that is being removed.
                lock (_serialPortsListLock)
                {
                    // A null ConnectionPortData means the instance was never listed, so it closes
                    // the port it holds.
                    if (ConnectionPortData == null || ConnectionPortData.ActiveConnectionsCount == 0)
                    {
                        _serialPort.DataReceived -= SerialPortOnDataReceived;
                        _serialPort.Close();
                        _serialPort.Dispose();
                        _serialPortsList.Remove(ConnectionPortData);
                        ConnectionPortData = null;
                    }
                }
                // This instance always drops its reference, even when the port stays open for
                // other instances.
                _serialPort = null;
            }
            _serialPort = null;
            lock (_recievedBytesRepositoryLock)
            {

                // Resetting under the repository lock keeps a running receive handler from
                // appending to the discarded array halfway through.
                _recievedBytesRepository = new byte[0];

            };
        }

        public override bool Connected
        {
            // Reflects the shared port, so it is true whenever any instance on the port has opened
            // it, even if this one never called Open.
            get { return _serialPort != null && _serialPort.IsOpen; }
        }

        public override int RetryCount
        {
            get { return _retryCount; }
            set { _retryCount = value; }
        }

        /// <summary>
        /// پرپرتی لازم جهت اتصال به ساعت
        /// </summary>
        public override bool Initialize()
        {
            // Needs no handshake, so it reports success unconditionally.
            return true;
        }
        /// <summary>
        /// پرپرتی لازم جهت قطع اتصال به ساعت
        /// </summary>
        public override bool FinalizeConnection()
        {
            // Likewise reports success unconditionally.
            return true;
        }
        /// <summary>
        /// Applied to the SerialPort when it is created or reused; changing it later does not
        /// affect an open port.
        /// </summary>
        public override int BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }

        /// <summary>
        /// Runs on the SerialPort's event thread for the instance that attached it. Exceptions are
        /// logged and swallowed here because nothing on that thread could catch them.
        /// </summary>
        private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            // Only the port's first connection takes DataReceived; the bytes go to the one that wrote last.
            var writer = ConnectionPortData == null ? null : ConnectionPortData.LastWriter as NewSerialConnection2;
            // The writer != this test stops the forwarded call from forwarding again. The sender
            // check limits forwarding to a writer that still holds this same port.
            if (writer != null && writer != this && writer._serialPort == sender)
            {
                writer.SerialPortOnDataReceived(sender, serialDataReceivedEventArgs);
                return;
            }
            try
            {
                // Holds the same lock as ProcessRecievedData, so bytes are never appended while
                // the repository is being split.
                lock (_recievedBytesRepositoryLock)
                {
                    // Marks that something arrived, even a zero-length read. ExceptionHelper uses
                    // it to report invalid data instead of no data.
                    _recievebyteFlag = true;
                    if (_recievedBytesRepository == null)
                    {
                        _recievedBytesRepository = new byte[0];
                    }
                    // Reads exactly the bytes buffered when the event ran. For example, with 4
                    // bytes already stored and 3 new ones, the repository grows to 7 and the new
                    // bytes land at indexes 4 to 6.
                    var recievedBytes = new byte[_serialPort.BytesToRead];
                    _serialPort.Read(recievedBytes, 0, recievedBytes.Length);
                    Logger.Log(TraceEventType.Verbose, "Byte Recieved");
                    Logger.Log(TraceEventType.Verbose, CreatePacketLogString(recievedBytes));
                    if (recievedBytes != null && recievedBytes.Length > 0)
                    {
                        var lastIndex = _recievedBytesRepository.Length;
                        Array.Resize(ref _recievedBytesRepository, lastIndex + recievedBytes.Length);
                        Array.Copy(recievedBytes, 0, _recievedBytesRepository, lastIndex, recievedBytes.Length);
                    }


                }
            }
            catch (Exception exception)
            {
                Logger.Log(TraceEventType.Error, "Exception Generated in SerialConnection class, Read method" + Environment.NewLine +
                    exception.Message);
            }
        }

        /// <summary>
        /// Takes the oldest framed packet (FIFO) and removes it, or returns null when the list is
        /// empty.
        /// </summary>
        private byte[] GetFirstRecievedPacket()
        {
            if (_recieveDataList.Count == 0) return null;
            byte[] tmp = _recieveDataList[0];
            lock (_recievedDataListLock)
            {
                _recieveDataList.RemoveAt(0);
            }
            return tmp;
        }
        /// <summary>
        /// Returns and removes the first packet whose bytes from startIndex equal compareArray, or
        /// null if none match. For example, startIndex 2 with {0x10, 0x20} matches {0xAA, 0xBB,
        /// 0x10, 0x20, 0x01}.
        /// </summary>
        private byte[] GetSpecificRecievedPacket(int startIndex, byte[] compareArray)
        {
            byte[] targetPacket = null;
            lock (_recievedDataListLock)
            {
                foreach (var packet in _recieveDataList)
                {
                    // A packet too short to hold the compared bytes is passed over.
                    if (packet.Length < startIndex + compareArray.Length)
                        continue;
                    byte[] tmp = new byte[compareArray.Length];
                    // The slice is copied out first and then compared byte by byte; the first
                    // mismatch ends the check for that packet.
                    Array.Copy(packet, startIndex, tmp, 0, compareArray.Length);
                    bool isTargetRecord = true;
                    for (int i = 0; i < compareArray.Length; i++)
                    {
                        if (compareArray[i] != tmp[i])
                        {
                            isTargetRecord = false;
                            break;
                        }
                    }
                    if (isTargetRecord)
                    {
                        targetPacket = packet;
                        // Removing inside the foreach is allowed only because the break right
                        // after ends the enumeration.
                        _recieveDataList.Remove(packet);
                        break;
                    }
                }
            }

            return targetPacket;
        }

        /// <summary>
        /// Clears this instance's repository and packet list under their own locks, then discards
        /// the port's in and out buffers.
        /// </summary>
        protected override void FlushSerialPort()
        {
            try
            {
                lock (_recievedBytesRepositoryLock)
                    _recievedBytesRepository = new byte[0];
                lock (_recievedDataListLock)
                    _recieveDataList.Clear();
            }
            catch (Exception exception)
            {
                Logger.Log(TraceEventType.Error, exception.Message);
            }
            finally
            {
                // Placed in finally so the driver buffers are discarded even if clearing threw;
                // skipped when the port is closed or missing.
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                }
            }
        }
        #endregion
        #region Read & Write
        /// <summary>
        /// Records this instance as the port's last writer before sending, so the reply is routed
        /// to its repository by whichever handler receives it.
        /// </summary>
        protected override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                Logger.Log(TraceEventType.Verbose, "Write on Port");
                Logger.Log(TraceEventType.Verbose, CreatePacketLogString(buffer));
                // Without a registry entry, no routing is recorded and replies stay with the
                // handler's own instance.
                if (ConnectionPortData != null)
                    ConnectionPortData.LastWriter = this;
                // For example, count 1200 with MaxPacketSize 512 writes 512 bytes at offset 0, 512
                // at 512, then 176 at 1024. A count of exactly 512 ends with a zero-length write.
                if (count < MaxPacketSize)
                    _serialPort.Write(buffer, offset, count);
                else
                {
                    int i = 0;
                    while (true)
                    {
                        if (i + MaxPacketSize <= count)
                        {
                            _serialPort.Write(buffer, offset + i, MaxPacketSize);
                            i = i + MaxPacketSize;
                        }
                        else
                        {
                            _serialPort.Write(buffer, offset + i, count - i);
                            break;
                        }
                        Thread.Sleep(5);
                    }

                }
            }
            catch (TimeoutException exception)
            {
                // Only timeouts are logged; other exceptions from the port pass through unlogged.
                Logger.Log(TraceEventType.Error, "Exception Generated in SerialConnection class, Write method: " + Environment.NewLine
                    + exception.Message);
                throw;
            }

        }
        #endregion

        #region Unused Methods
        /// <summary>
        /// Under the send lock, it sends up to retryCountForSend times. After each send it polls
        /// retryCountForGetHdlcPacket times, sleeping sleepBetweenGetResult ms per round. Each
        /// round either takes a ready packet or, when none is listed, frames the repository. The
        /// reply is decoded with code page 1252 so that each byte becomes one character. It returns
        /// null when all tries fail; an exception in one try is logged and the next try proceeds.
        /// </summary>
        public override string SendCommandAndGetResult(string command, bool clearRecieveDataList = false,
            int searchStartIndex = 0, byte[] compareArray = null, int retryCountForSend = 1,
            int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100, bool packetRecieveMode = true)
        {

            // SendCommand takes this same lock again, which is allowed because a C# lock is
            // reentrant on the same thread.
            lock (_sendCommandLock)
            {
                int sendCounter = 0;

                for (int j = 0; j < retryCountForSend; j++)
                {
                    try
                    {

                        // From the second send on, leftovers of the previous attempt are flushed
                        // first so they are not taken as its reply.
                        if (sendCounter > 0)
                        {
                            Logger.Log(TraceEventType.Verbose, "Retry Sending");
                            FlushSerialPort();
                        }
                        SendCommand(command, clearRecieveDataList, true);

                        sendCounter = sendCounter + 1;

                        // With the defaults, one send waits about 5 × 100 ms for its answer.
                        for (int i = 0; i < retryCountForGetHdlcPacket; i++)
                        {
                            Thread.Sleep(sleepBetweenGetResult);
                            // Pumps window messages so a UI thread calling this does not freeze
                            // during the wait.
                            Application.DoEvents();

                            if (_recieveDataList.Count > 0)
                            {
                                byte[] data = compareArray == null
                                ? GetFirstRecievedPacket()
                                : GetSpecificRecievedPacket(searchStartIndex, compareArray);

                                // When the list holds only non-matching packets, this round does
                                // not frame the repository; that happens only once the list is
                                // empty.
                                if (data == null)
                                    continue;
                                else
                                    return Encoding.GetEncoding(1252).GetString(data);
                            }
                            else
                            {
                                lock (_recievedBytesRepositoryLock)
                                {
                                    if (_recievedBytesRepository.Length > 0)
                                    {
                                        ProcessRecievedData(packetRecieveMode);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Log(TraceEventType.Error, exception.Message);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Connects on demand, optionally flushes, then writes under the send lock.
        /// </summary>
        public override void SendCommand(string command, bool clearRecieveDataList, bool encodePacket, bool hasHeaderAndCrc = true)
        {
            if (!Connected) Connect();
            if (clearRecieveDataList) FlushSerialPort();

            lock (_sendCommandLock)
            {
                // encodePacket wins; hasHeaderAndCrc only chooses between raw code page 1252 bytes
                // and hex-pair parsing when encodePacket is false.
                byte[] packet = encodePacket ? Owner.Protocol.EncodePacket(command) : hasHeaderAndCrc ? Encoding.GetEncoding(1252).GetBytes(command) : StringToByteArray(command);

                Write(packet, 0, packet.Length);
            }
        }
        /// <summary>
        /// Parses hex pairs, for example "0A1F" to {0x0A, 0x1F}. An odd-length string yields an
        /// empty array, and a non-hex pair makes Convert throw a FormatException.
        /// </summary>
        private static byte[] StringToByteArray(string hex)
        {
            List<byte> data = new List<byte>();
            if (hex.Length % 2 == 0)
            {
                for (var i = 0; i < hex.Length - 1; i += 2)
                {
                    data.Add(Convert.ToByte(hex.Substring(i, 2), 16));
                }
            }
            return data.ToArray();
        }
        /// <summary>
        /// Polls like SendCommandAndGetResult but sends nothing, sleeping before each check. Under
        /// an HDLC protocol the parsed data goes to buffer; otherwise, or if parsing fails, buffer
        /// holds the raw frame. It returns null when nothing arrives within the tries.
        /// </summary>
        public override string GetResult(out byte[] buffer, bool packetRecieveMode, int retryCountForHdlcPacket = 5, int sleepBetweenGetResult = 100,
            int searchStartIndex = 0, byte[] compareArray = null)
        {
            buffer = new byte[0];

            for (int i = 0; i < retryCountForHdlcPacket; i++)
            {
                Thread.Sleep(sleepBetweenGetResult);

                if (_recieveDataList.Count > 0)
                {
                    byte[] data = compareArray == null ? GetFirstRecievedPacket() : GetSpecificRecievedPacket(searchStartIndex, compareArray);

                    //این بخش باید برای پروتکل هدلک باشد
                    if ((data != null))
                    {
                        HdlcPacket hdlc;
                        if (Owner.Protocol is Hdlc && TryParse(data, 0, data.Length, out hdlc))
                        {
                            buffer = hdlc.GetData();
                        }
                        // Otherwise buffer holds the raw frame.
                        else
                            buffer = data;
                        // The returned string is always the whole raw frame, flags included, not
                        // the parsed data.
                        return Encoding.GetEncoding(1252).GetString(data);
                    }
                }
                else
                {
                    if (_recievedBytesRepository.Length > 0)
                    {
                        // ProcessRecievedData takes the repository lock itself before framing.
                        ProcessRecievedData(packetRecieveMode);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first item that contains itemName (ordinal, case-sensitive), or an empty
        /// string when none does.
        /// </summary>
        private static string GetDevInfoItem(IList<string> items, string itemName)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].IndexOf(itemName, StringComparison.Ordinal) >= 0)
                    return items[i];
            }
            return string.Empty;
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// _recievebyteFlag is set when bytes arrive and cleared when a packet is cut in packet
        /// mode. Bytes that never formed a packet therefore give InvalidRecordException, while
        /// silence gives HardwareException.
        /// </summary>
        private Exception ExceptionHelper(string description)
        {
            if (_recievebyteFlag) return new InvalidRecordException(description + " : Invalid Received Data");
            return new HardwareException(description + " : No Data");
        }

        /// <summary>
        /// Renders bytes as space-prefixed decimals, for example {1, 255} gives " 1 255". A null
        /// packet ends in the catch and yields an empty string.
        /// </summary>
        private string CreatePacketLogString(byte[] packet)
        {
            string logString = string.Empty;
            try
            {
                foreach (byte item in packet)
                {
                    logString += " " + item;
                }
                return logString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Splits the file into a 256-byte header and the data after it. It reads the header as
        /// code page 1252 text split on '-'. Fields 0 and 3 must equal fixed names, and field 4,
        /// with '*' removed, is a decimal CRC that must equal CreateCrc16 over the data. A file of
        /// exactly 256 bytes has empty data.
        /// </summary>
        private bool IsValidFirmwareFile(byte[] inputFile, out byte[] dataFile)
        {
            try
            {
                if (inputFile.Length < 256)
                {
                    dataFile = new byte[0];
                    return false;
                }
                dataFile = new byte[inputFile.Length - 0x100];
                var packetHeader = new byte[0x100];
                Array.Copy(inputFile, packetHeader, 0x100);
                Array.Copy(inputFile, 0x100, dataFile, 0x00, inputFile.Length - 0x100);
                // A header with fewer than five '-' fields throws IndexOutOfRangeException, which
                // reaches the catch: the instance disconnects and the exception is rethrown.
                var firmWareParams = Encoding.GetEncoding(1252).GetString(packetHeader).Split('-');
                if (firmWareParams[0].Equals("Dorvinex") && firmWareParams[3].Equals("GUARDE2"))
                {
                    var crc = Convert.ToInt32(firmWareParams[4].Replace("*", string.Empty));
                    if (CreateCrc16(dataFile, 0, dataFile.Length) == crc)
                        return true;
                }
                return false;
            }
            catch (Exception exception)
            {
                Logger.Log(TraceEventType.Error, exception.Message);
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Moves bytes from the repository into _recieveDataList as packets in one of three ways:
        /// HDLC flag pairs, protocol-found boundaries, or the whole repository as one packet. Bytes
        /// that do not yet form a packet stay for the next call.
        /// </summary>
        private void ProcessRecievedData(bool packetRecieveMode)
        {
            lock (_recievedBytesRepositoryLock)
            {
                // The protocols' packet mode cuts packets of one fixed size; HDLC frames vary, so
                // they are cut at their 0x7E flags, a pair to a frame.
                if (Owner.Protocol is Hdlc)
                {
                    int start, end;
                    // For example, {0x01, 0x7E, 0xA0, 0x7E, 0x7E, 0x05} yields the frame {0x7E,
                    // 0xA0, 0x7E} and leaves {0x7E, 0x05}. The next pass finds no second flag and
                    // stops, so the partial frame waits for more bytes.
                    while ((start = Array.IndexOf(_recievedBytesRepository, (byte)0x7e)) >= 0
                        && (end = Array.IndexOf(_recievedBytesRepository, (byte)0x7e, start + 1)) > 0)
                    {
                        var frame = new byte[end - start + 1];
                        Array.Copy(_recievedBytesRepository, start, frame, 0, frame.Length);
                        lock (_recievedDataListLock)
                        {
                            _recieveDataList.Add(frame);
                        }
                        // Everything up to and including the closing flag is dropped, so any bytes
                        // before the opening flag are discarded along with the frame.
                        var rest = new byte[_recievedBytesRepository.Length - end - 1];
                        Array.Copy(_recievedBytesRepository, end + 1, rest, 0, rest.Length);
                        _recievedBytesRepository = rest;
                    }
                }
                else if (packetRecieveMode)
                {
                    //پردازش مجموعه بایتهای دریافتی به صورت بسته بسته
                    List<int> footers;
                    List<int> headers;
                    int packetSize;
                    // The protocol returns pairs of indexes into footers and headers. For each
                    // pair the packet runs from footers[first] to headers[second], inclusive, and
                    // packetSize fixes the length of every packet array.
                    var starterFooterIndex = Owner.Protocol.ProcessRecievedData(_recievedBytesRepository, packetRecieveMode,
                        out footers, out headers, out packetSize);

                    while (starterFooterIndex.Count > 0)
                    {
                        int currentFooterIndex = starterFooterIndex[0][0];
                        int ix = starterFooterIndex[0][1];

                        //Create packet
                        var serializedPacket = new byte[packetSize];
                        // A span shorter than packetSize leaves trailing zeros in the packet; a
                        // longer span makes Array.Copy throw.
                        Array.Copy(_recievedBytesRepository, footers[currentFooterIndex], serializedPacket, 0, headers[ix] - footers[currentFooterIndex] + 1);


                        _recieveDataList.Add(serializedPacket);
                        _recievebyteFlag = false;
                        //پردازش مجموعه بایتها
                        //1
                        byte[] oldBuff = new byte[0];

                        // For example, with a 20-byte repository, footers[a] = 3 and headers[b] =
                        // 10: the packet is bytes 3 to 10, oldBuff is bytes 0 to 2, newBuff is
                        // bytes 11 to 19, and the rebuilt repository has 12 bytes.
                        if (footers[currentFooterIndex] > 0)
                        {
                            oldBuff = new byte[footers[currentFooterIndex]];
                            Array.Copy(_recievedBytesRepository, 0, oldBuff, 0, oldBuff.Length);
                        }
                        //2
                        byte[] newBuff = new byte[0];
                        if (headers[ix] < _recievedBytesRepository.Length - 1)
                        {
                            newBuff = new byte[_recievedBytesRepository.Length - 1 - headers[ix]];
                            Array.Copy(_recievedBytesRepository, headers[ix] + 1, newBuff, 0, newBuff.Length);
                        }

                        _recievedBytesRepository = new byte[0];
                        if (oldBuff.Length > 0)
                        {
                            // The bytes ahead of the packet are restored first.
                            Array.Resize(ref _recievedBytesRepository, oldBuff.Length);
                            Array.Copy(oldBuff, 0, _recievedBytesRepository, 0, oldBuff.Length);
                        }

                        if (newBuff.Length > 0)
                        {
                            var lastIndex = _recievedBytesRepository.Length;
                            Array.Resize(ref _recievedBytesRepository, lastIndex + newBuff.Length);
                            Array.Copy(newBuff, 0, _recievedBytesRepository, lastIndex, newBuff.Length);
                        }
                        starterFooterIndex.RemoveAt(0);
                        // In the example above, the removed length is 10 − 3 + 1 = 8.
                        int removedLength = headers[ix] - footers[currentFooterIndex] + 1;
                        // The remaining indexes are shifted down by the removed span length so they
                        // still point into the shortened repository. This assumes every remaining
                        // boundary lay after the removed packet.
                        for (int i = 0; i < footers.Count; i++)
                        {
                            footers[i] = footers[i] - removedLength;
                        }
                        for (int i = 0; i < headers.Count; i++)
                        {
                            headers[i] = headers[i] - removedLength;
                        }
                    }


                }
                else
                {
                    lock (_recievedDataListLock)
                    {
                        // Outside packet mode, everything buffered so far becomes one packet and
                        // the repository starts empty.
                        _recieveDataList.Add(_recievedBytesRepository);
                    }
                    _recievedBytesRepository = new byte[0];
                }

            }
        }


        /// <summary>
        /// Any exception from Parse, including a length or CRC mismatch, is logged and turned into
        /// false with a null result.
        /// </summary>
        public static bool TryParse(byte[] buffer, int offset, int count, out HdlcPacket result)
        {
            try
            {
                result = Parse(buffer, offset, count);
                return true;
            }
            catch (Exception exception)
            {
                Logger.Log(TraceEventType.Error, exception.Message);
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Strips the outer flags and unstuffs the frame, then requires the unstuffed length minus
        /// 7 to equal the packet's DataLength. For example, 12 unstuffed bytes need a DataLength of
        /// 5. After that the trailing CRC must match.
        /// </summary>
        public static HdlcPacket Parse(byte[] buffer, int offset, int count)
        {
            byte[] data = HdlcToBytes(buffer, offset, count);

            var packet = new HdlcPacket(data);
            if (data.Length - 7 != packet.DataLength)
                throw new InvalidDataInRecordException("Invalid Packet Lenght : " + Encoding.GetEncoding(1252).GetString(buffer));

            if (!PacketCrcIsValid(data))
                throw new InvalidDataInRecordException("Invalid Packet Crc : " + Encoding.GetEncoding(1252).GetString(buffer));

            return packet;
        }



        /// <summary>
        /// Skips the first and last byte as flags. 0x7D followed by 0x5D gives 0x7D, and 0x7D
        /// followed by 0x5E gives 0x7E; any other escaped code is dropped together with its 0x7D.
        /// For example, {7E, 01, 7D, 5E, 02, 7E} gives {01, 7E, 02}.
        /// </summary>
        private static byte[] HdlcToBytes(IList<byte> buffer, int offset, int count)
        {
            var result = new List<byte>();
            for (int i = 1; i < count - 1; i++)
            {
                if (buffer[i + offset] == 0x7D) //Byte Stuffing
                {
                    i = i + 1;
                    var byteStuffingCode = buffer[i + offset];
                    switch (byteStuffingCode)
                    {
                        case 0x5D:
                            result.Add(0x7D);
                            break;
                        case 0x5E:
                            result.Add(0x7E);
                            break;
                    }
                }
                else
                    result.Add(buffer[i + offset]);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The CRC covers everything but the last two bytes, which hold it low byte first: a CRC of
        /// 0x1234 must appear as 0x34, 0x12. Fewer than two bytes makes the index negative and
        /// throws, which TryParse turns into false.
        /// </summary>
        private static bool PacketCrcIsValid(IList<byte> buffer)
        {
            ushort crc = CreateCrc16(buffer, 0x00, buffer.Count - 2);
            var highCrc = (byte)((crc >> 8) & 255);
            var lowCrc = (byte)(crc & 255);
            int offset = buffer.Count - 2;
            return (buffer[offset] == lowCrc && buffer[offset + 1] == highCrc);
        }

        /// <summary>
        /// Reflected CRC-16 with polynomial 0xA001, start value 0xFFFF and no final XOR (the
        /// CRC-16/MODBUS variant). The loop treats count as an end index, not a length; the two are
        /// the same here because callers pass offset 0.
        /// </summary>
        private static ushort CreateCrc16(IList<byte> buffer, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < count; i++)
            {
                crc ^= buffer[i];
                for (int j = 0; j < 8; j++)
                {
                    ushort n = crc;
                    crc >>= 1;
                    if ((n & 1) != 0)
                        crc ^= 0xA001;
                }
            }
            return crc;
        }

        /// <summary>
        /// Splits the year's hex form into a low byte and a high part. A year whose hex form is 5DC
        /// gives 0xDC then 0x05, followed by month, day, hour, minute and second as single bytes.
        /// Years below 256 leave the high part empty or out of range, and the conversion throws.
        /// </summary>
        public byte[] DateTimeToBytesGuardE2(DateTime value)
        {
            var yearHexString = value.Year.ToString("X");
            var yearlow = yearHexString.Substring(yearHexString.Length - 2, 2);
            var yearhigh = yearHexString.Substring(0, yearHexString.Length - 2);

            return new byte[7]
             {
                 (byte)Convert.ToInt32(yearlow, 16),
                 (byte)Convert.ToInt32(yearhigh, 16),
                 Convert.ToByte(value.Month), 
                 Convert.ToByte(value.Day),
                 Convert.ToByte(value.Hour), 
                 Convert.ToByte(value.Minute),
                 Convert.ToByte(value.Second)
             };
        }

        /// <summary>
        /// Joins the first four bytes as eight hex digits, for example {0x12, 0x34, 0x56, 0x78}
        /// gives "12345678"; fewer than four bytes throws.
        /// </summary>
        private static string BytesToNumber(byte[] data)
        {
            return data[0].ToString("X2") + data[1].ToString("X2") + data[2].ToString("X2") + data[3].ToString("X2");
        }

        /// <summary>
        /// Interprets the value as seconds since the Unix epoch and returns a UTC DateTime.
        /// </summary>
        private DateTime FromUnixTime(long unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        /// <summary>
        /// The first byte gives a prefix: each of its two nibbles is bit-reversed and the 8 bits
        /// are read as a number. The next two bytes' four nibbles are reversed the same way and
        /// read as a 16-bit number padded to 5 digits. The two are joined as decimal text. For
        /// example, {0x10, 0x00, 0x01} gives 128 and 00008, so 12800008.
        /// </summary>
        private long ConvertTo3_5Digit(byte[] input)
        {
            string firstPart = input[0].ToString("X2");
            string secondPart = input[1].ToString("X2") + input[2].ToString("X2");

            string prefixBits = ReverseString(HexToBinary(firstPart[0].ToString()))
                + ReverseString(HexToBinary(firstPart[1].ToString()));

            string numberBits = string.Empty;
            foreach (char digit in secondPart)
            {
                numberBits += ReverseString(HexToBinary(digit.ToString()));
            }

            string prefix = Convert.ToInt32(prefixBits, 2).ToString();
            string number = Convert.ToInt32(numberBits, 2).ToString().PadLeft(5, '0');
            return Convert.ToInt64(prefix + number);
        }

        /// <summary>
        /// Turns one hex digit into 4 binary characters, for example "B" to "1011". With a longer
        /// string only the lowest byte's bits are used.
        /// </summary>
        private static string HexToBinary(string hexValue)
        {
            byte[] bytes = BitConverter.GetBytes(ulong.Parse(hexValue, NumberStyles.HexNumber));
            string binary = Convert.ToString(bytes[0], 2);
            return binary.PadLeft(4, '0');
        }

        /// <summary>
        /// Pads to 4 characters, then reverses, for example "1011" to "1101"; this is what turns
        /// each nibble's bit order around.
        /// </summary>
        private string ReverseString(string input)
        {
            if (input.Length < 4)
                input = input.PadLeft(4, '0');
            char[] characters = input.ToCharArray();
            Array.Reverse(characters);
            return new string(characters);
        }
        #endregion

        #region HDLC packets

        /// <summary>
        /// The first HDLC packet received (or the one matching compareArray at searchStartIndex),
        /// its data in buffer; null when none came within the tries.
        /// </summary>
        public override HdlcPacket GetResult(int test, out byte[] buffer, bool packetRecieveMode, int retryCountForHdlcPacket = 5, int sleepBetweenGetResult = 100, int searchStartIndex = 0, byte[] compareArray = null)
        {
            buffer = new byte[0];
            // Unlike the string overload, this one checks before sleeping, so one try with 0 ms
            // sleep is a single immediate check. A packet that fails to parse has already been
            // removed from the list and is lost.
            for (int i = 0; i < retryCountForHdlcPacket; i++)
            {
                if (_recieveDataList.Count > 0)
                {
                    byte[] data = compareArray == null ? GetFirstRecievedPacket() : GetSpecificRecievedPacket(searchStartIndex, compareArray);
                    HdlcPacket hdlcPacket;
                    if (data != null && TryParse(data, 0, data.Length, out hdlcPacket))
                    {
                        buffer = hdlcPacket.GetData();
                        return hdlcPacket;
                    }
                }
                else
                {
                    lock (_recievedBytesRepositoryLock)
                    {
                        // Frames waiting bytes only when no packet is listed; the framed result is
                        // picked up on the next pass of the loop.
                        if (_recievedBytesRepository.Length > 0)
                            ProcessRecievedData(packetRecieveMode);
                    }
                }
                Thread.Sleep(sleepBetweenGetResult);
            }
            return null;
        }

        /// <summary>Sends the command as HDLC and returns the first packet that answers it, its data in data.</summary>
        public override HdlcPacket SendCommandAndGetHdlcResult(byte[] command, out byte[] data, bool clearRecieveDataList, int retryCountForSend = 1, int retryCountForGetHdlcPacket = 5, int sleepBetweenGetResult = 100)
        {
            // Sends under the send lock and retries the send up to retryCountForSend times,
            // flushing before each retry.
            data = new byte[0];
            lock (_sendCommandLock)
            {
                for (int j = 0; j < retryCountForSend; j++)
                {
                    try
                    {
                        if (j > 0)
                        {
                            Logger.Log(TraceEventType.Verbose, "Retry Sending");
                            FlushSerialPort();
                        }
                        // The command bytes pass through code page 1252 text, which maps each byte
                        // to one character, so SendCommand can hand them to the protocol encoder.
                        SendCommand(Encoding.GetEncoding(1252).GetString(command), clearRecieveDataList, true);
                        for (int i = 0; i < retryCountForGetHdlcPacket; i++)
                        {
                            Thread.Sleep(sleepBetweenGetResult);
                            // Each poll is a single immediate check with packet mode on; the wait
                            // between polls comes from the Sleep above.
                            var hdlcPacket = GetResult(0, out data, true, 1, 0);
                            if (hdlcPacket != null)
                                return hdlcPacket;
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failed attempt is logged and the loop goes on to the next send; null
                        // comes back once every attempt has passed without a parsed packet.
                        Logger.Log(TraceEventType.Error, exception.Message);
                    }
                }
            }
            return null;
        }

        #endregion
    }//end of class
}//end of namespace
